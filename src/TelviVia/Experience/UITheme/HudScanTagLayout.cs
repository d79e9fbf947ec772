/*
 * Places up to Capacity scan labels in screen units with y rising upward: a consumer fills rows
 * with Set, calls Place with the rows in priority order, then reads each label's corner with
 * TopLeft. Each row is tested only against labels placed earlier in the same pass and against the
 * listed target boxes, and every size constant is scaled by the pixel factor given to Place.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // Every scan readout's position, decided once per pass: each tag tries
    // the spots around its target box and takes the first one that no
    // higher-priority tag or other target box occupies.
    internal sealed class HudScanTagLayout
    {
        internal const int Capacity = 20;

        const float LeadPx     = 7f;
        const float AbovePx    = 6f;   // tag bottom sits just above the top edge
        const float LeftGapPx  = 10f;
        const float EdgeDropPx = 2f;
        const float RightGapPx = 17f;
        const float MarginPx   = 8f;
        const float InsetPx    = 4f;
        const float ReturnPx   = 4f;
        const int   Spots      = 3;

        // Inputs, written per row by its consumer.
        readonly Rect[]     _box     = new Rect[Capacity];
        readonly bool[]     _hasBox  = new bool[Capacity];
        readonly Vector2[]  _size    = new Vector2[Capacity];

        // Outputs. `_spot` is the row's own memory: a row that survived a
        // pass keeps its last corner, so a crowded label does not hop
        // between corners as neighbours come and go.
        readonly Vector2[]  _topLeft = new Vector2[Capacity];
        /// <summary>
        /// 0 means no spot; 1 is above the box, 2 left of it, 3 right of it.
        /// </summary>
        readonly byte[]     _spot    = new byte[Capacity];
        readonly Rect[]     _placed  = new Rect[Capacity];

        /// <summary>
        /// When hasBox is false, the box still anchors this row's own candidate spots but never
        /// blocks other rows.
        /// </summary>
        internal void Set(int item, Rect box, bool hasBox, Vector2 tagSize)
        {
            _box[item] = box;
            _hasBox[item] = hasBox;
            _size[item] = tagSize;
        }

        internal Vector2 TopLeft(int item) => _topLeft[item];

        // Clears a row's remembered corner, so the next user of the same
        // row index starts fresh.
        internal void Forget(int item) => _spot[item] = 0;

        // `order` lists item indices in priority order; items missing from
        // it keep their last result. The n-th item outranks every later one,
        // on every spot it tries and on the fallback.
        //
        // A readout first tries the spot above its box, then its remembered
        // corner, then every spot in turn; it is raised above the blockers
        // only when every spot is taken.
        internal void Place(int[] order, int count, Rect screen, float pixel)
        {
            // gap adds the inset to margin, so a label parked beside its box moves back above it
            // only once that spot is clear by the wider gap.
            float lead  = LeadPx    * pixel,
                  margin = MarginPx * pixel,
                  gap    = (MarginPx + InsetPx) * pixel;

            for (int k = 0; k < count; k++)
            {
                int item = order[k];
                Rect at = default;
                int chosen = 0;
                int corner = _spot[item];

                if (corner > 1)
                {
                    at = Candidate(1, item, screen, pixel);
                    if (!Blocked(at, order, k, count, item, gap))
                        chosen = 1;
                }
                if (chosen == 0 && corner != 0)
                {
                    at = Candidate(corner, item, screen, pixel);
                    if (!Blocked(at, order, k, count, item, margin))
                        chosen = corner;
                }
                for (int s = 1; chosen == 0 && s <= Spots; s++)
                {
                    at = Candidate(s, item, screen, pixel);
                    if (!Blocked(at, order, k, count, item, margin))
                        chosen = s;
                }
                // Fallback takes spot 1's x with the label's bottom just above the box and raises
                // it past blockers; it records spot 0, so the next pass starts with no remembered
                // corner.
                if (chosen == 0)
                {
                    Rect tb = Candidate(1, item, screen, pixel);
                    at = Raised(new Rect(tb.xMin, _box[item].yMax + AbovePx * pixel, tb.width, tb.height),
                                order, k, margin, screen, pixel);
                }

                _spot[item]    = (byte)chosen;
                _placed[item]  = at;
                // The label's own corner sits just right of the reserved lead, at the top of the
                // reserved rect.
                _topLeft[item] = new Vector2(at.xMin + lead, at.yMax);
            }
        }

        Rect Candidate(int spot, int item, Rect screen, float pixel)
        {
            Rect b = _box[item];
            float w = _size[item].x, h = _size[item].y;
            float edge = b.yMax - EdgeDropPx * pixel;
            switch (spot)
            {
                // Spot 1 puts the label's bottom just above the box; spots 2 and 3 hang from just
                // below the box top on its left or right, and any other spot number takes the
                // right.
                case 1:  return Clamped(b.xMin + LeadPx * pixel, b.yMax + AbovePx * pixel + h, w, h, screen, pixel);
                case 2:  return Clamped(b.xMin - LeftGapPx * pixel - w, edge, w, h, screen, pixel);
                default: return Clamped(b.xMax + RightGapPx * pixel,    edge, w, h, screen, pixel);
            }
        }

        static Rect Clamped(float left, float top, float w, float h, Rect screen, float pixel)
        {
            float inset = InsetPx * pixel;
            float lead = LeadPx * pixel;
            // y is the label's top, held within the top and bottom insets; x keeps room for the
            // lead at the left.
            float x = Math.Max(screen.xMin + inset + lead, Math.Min(screen.xMax - inset - w, left));
            float y = Math.Min(screen.yMax - inset, Math.Max(screen.yMin + inset + h, top));
            // The reserved rect includes the lead to the left of the label.
            return new Rect(x - lead, y - h, w + lead, h);
        }

        bool Blocked(Rect r, int[] order, int n, int count, int self, float margin)
        {
            // Tags already placed this pass, then every other target box.
            for (int j = 0; j < n; j++)
                if (Overlaps(r, _placed[order[j]], margin)) return true;
            for (int j = 0; j < count; j++)
            {
                int other = order[j];
                // Target boxes block with no padding, and only boxes of rows listed in this pass
                // count.
                if (other != self && _hasBox[other] && Overlaps(r, _box[other], 0f)) return true;
            }
            return false;
        }

        // Every spot was taken: move up past the tags already placed. The
        // loop runs at most n passes.
        Rect Raised(Rect r, int[] order, int n, float margin, Rect screen, float pixel)
        {
            for (int pass = 0; pass < n; pass++)
            {
                bool hitAny = false;
                float top = 0f, bottom = 0f;
                for (int j = 0; j < n; j++)
                {
                    Rect q = _placed[order[j]];
                    if (!Overlaps(r, q, margin)) continue;
                    // Step above the lowest of the overlapping tags.
                    if (!hitAny || q.yMin < top) { top = q.yMin; bottom = q.yMax; }
                    hitAny = true;
                }
                if (!hitAny) break;
                // Moves this label so its bottom sits margin above the top of the lowest
                // overlapping tag, then tests again, since the new place may hit another tag.
                r = new Rect(r.xMin, bottom + margin, r.width, r.height);
            }

            // Clamped to the screen again, converting the reserved rect back to the label's own
            // left edge and width.
            return Clamped(r.xMin + LeadPx * pixel, r.yMax, r.width - LeadPx * pixel, r.height, screen, pixel);
        }

        /// <summary>
        /// Rects closer than pad count as overlapping: with pad 8, a.xMax 100 and b.xMin 105 block,
        /// because 108 is not at or below 105.
        /// </summary>
        static bool Overlaps(Rect a, Rect b, float pad)
            => !(a.xMax + pad <= b.xMin || b.xMax + pad <= a.xMin
              || a.yMax + pad <= b.yMin || b.yMax + pad <= a.yMin);
    }
}
