/*
 * Shows picked-up items as a stack of animated HUD rows. HudPickupRowStack does all the planning:
 * a waiting queue, a five-row pool of which at most four count as shown, a capacity derived from
 * the lane, eased upward slides and per-row change gates. It reaches the screen only through
 * IHudPickupRowSink, which the attachment implements by writing to bound UI handles.
 * HudPickupRowTimeline turns a row's start time, exit time and the current time into reveal
 * stages, text decode keys and barcode states. Post queues an item and enables a per-frame driver,
 * which calls Step until Advance reports nothing left and then disables itself.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Experience.Fonts;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The HUD stack of acquired-item rows: five pooled rows under Rows, up to four shown at
    /// once. Each row reveals through a masked stage with a head, name and number line and a
    /// barcode; the row model (<see cref="HudPickupRowStack"/>) slides rows upward as new ones
    /// arrive and queues arrivals beyond the capacity. Label materials are swapped for
    /// underlaid copies at construction and released with the attachment.
    /// </summary>
    internal sealed class HudPickupRowsPrefabAttachment : HudPrefabAttachment, IHudPickupRowsView, IHudPickupRowSink
    {
        /// <summary>
        /// The five pool rows match HudPickupRowStack.PoolSize, so one row can finish its exit
        /// while four others are shown.
        /// </summary>
        private const int RowCount = 5;
        /// <summary>
        /// Each row has head, name and number labels, so the label, decode-text and material arrays
        /// hold fifteen entries, indexed row * LineCount + line through TextIndex.
        /// </summary>
        private const int LineCount = 3;

        // Name line size for normal and small names.
        private const float NamePx = 22f;
        /// <summary>
        /// SetRowName picks between the two sizes from the item's SmallName flag, and the stack
        /// calls it only when that flag changes for a row.
        /// </summary>
        private const float SmallNamePx = 18f;

        // Per-row handles, resolved at construction.
        private readonly GameObject[] _rowNodes = new GameObject[RowCount];
        private readonly RectTransform[] _rowRects = new RectTransform[RowCount];
        private readonly Image[] _reveals = new Image[RowCount];
        private readonly Mask[] _masks = new Mask[RowCount];
        private readonly Image[] _blocks = new Image[RowCount];
        private readonly Image[] _barcodes = new Image[RowCount];
        /// <summary>
        /// The barcode tint is read from the prefab at construction; SetRowBarcode copies it and
        /// replaces only the alpha, so repeated alpha writes never compound.
        /// </summary>
        private readonly Color[] _barcodeColors = new Color[RowCount];
        private readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[RowCount * LineCount];
        private readonly HudDecodeText[] _texts = new HudDecodeText[RowCount * LineCount];
        /// <summary>
        /// Holds the underlaid material per label, or null when no distinct copy was acquired;
        /// ReleaseOtherStock releases the non-null entries.
        /// </summary>
        private readonly Material[] _underlaid = new Material[RowCount * LineCount];

        // Stock sprites, fetched once and shared across rows.
        private readonly Sprite[] _barcodeSprites = new Sprite[8];
        /// <summary>
        /// Both sprite arrays are indexed by stage 0 to 2, the values HudPickupRowTimeline.Stage
        /// yields during the reveal and the exit.
        /// </summary>
        private readonly Sprite[] _maskSprites = new Sprite[3];
        private readonly Sprite[] _blocksSprites = new Sprite[3];

        // Last written active/enabled state per handle, seeded unset.
        private readonly int[] _rowActive = HudPrefabAttachment.UnsetStates(RowCount);
        private readonly int[] _revealOn = HudPrefabAttachment.UnsetStates(RowCount);
        private readonly int[] _maskOn = HudPrefabAttachment.UnsetStates(RowCount);
        private readonly int[] _blocksOn = HudPrefabAttachment.UnsetStates(RowCount);
        private readonly int[] _barcodeOn = HudPrefabAttachment.UnsetStates(RowCount);

        /// <summary>
        /// This attachment is the stack's sink and is passed to its Clear and Advance.
        /// </summary>
        private readonly HudPickupRowStack _stack;
        /// <summary>
        /// Lane edges are converted into this rect's local space, so every lane measurement is
        /// relative to the same container.
        /// </summary>
        private readonly RectTransform _rows;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused on every lane read instead of allocating.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        /// <summary>
        /// Added to the prefab instance at construction, disabled while nothing is pending and
        /// re-enabled by Post.
        /// </summary>
        private readonly HudPickupRowsDriver _driver;
        private IHudPickupLane _lane;
        /// <summary>
        /// Holds the display step in which the lane was last read, so Post and Step together call
        /// ReadLane at most once per step.
        /// </summary>
        private int _laneStep = -1;

        /// <summary>
        /// Setup runs in three phases: resolve every handle and sprite, stop if the binding
        /// recorded failures, and only then create decode texts, swap materials, hide all rows and
        /// add the driver. headAlpha and dim go straight to the stack model.
        /// </summary>
        internal HudPickupRowsPrefabAttachment(HudPrefabBinding binding, float headAlpha, float dim)
            : base(binding, Array.Empty<string>())
        {
            // The stack reads unscaled time, so row timing keeps running when the game's timescale
            // changes or is zero.
            _stack = new HudPickupRowStack(() => Time.unscaledTime, headAlpha, dim);
            _rows = binding.Require<RectTransform>("Rows");

            for (int row = 0; row < RowCount; row++)
            {
                // The reveal image, the three labels and the barcode sit under the row's Reveal
                // child, and the block cover sits beside it.
                string rowPath = HudPrefabContract.PickupRowsPath.Row(row);
                RectTransform rowRect = binding.Require<RectTransform>(rowPath);
                _rowRects[row] = rowRect;
                _rowNodes[row] = rowRect != null ? rowRect.gameObject : null;

                string revealPath = Child(rowPath, "Reveal");
                _reveals[row] = binding.Require<Image>(revealPath);
                // The Image and the Mask share the Reveal node; SetRowStage swaps the image sprite
                // and toggles both components together.
                _masks[row] = binding.Require<Mask>(revealPath);
                _labels[TextIndex(row, HudPickupRowLine.Head)] = binding.RequireText(Child(rowPath, "Reveal/Head"));
                _labels[TextIndex(row, HudPickupRowLine.Name)] = binding.RequireText(Child(rowPath, "Reveal/Name"));
                _labels[TextIndex(row, HudPickupRowLine.Number)] = binding.RequireText(Child(rowPath, "Reveal/Number"));
                _barcodes[row] = binding.Require<Image>(Child(rowPath, "Reveal/Barcode"));
                _blocks[row] = binding.Require<Image>(Child(rowPath, "Blocks"));
            }

            // A missing sprite source leaves its slot null.
            for (int i = 0; i < 8; i++)
            {
                // Eight barcode patterns; SetRowBarcode enables the barcode only for patterns 0 to
                // 7.
                _barcodeSprites[i] = SpriteOf(binding.Require<Image>(HudPrefabContract.PickupRowsPath.BarcodeSprite(i)));
            }

            for (int stage = 0; stage < 3; stage++)
            {
                // Stage 0 to 2 sprites for the reveal mask and for the block cover.
                _maskSprites[stage] = SpriteOf(binding.Require<Image>(HudPrefabContract.PickupRowsPath.MaskSprite(stage)));
                _blocksSprites[stage] = SpriteOf(binding.Require<Image>(HudPrefabContract.PickupRowsPath.BlocksSprite(stage)));
            }

            // When any required member is missing, the rest of setup is skipped, so no decode
            // texts, material swaps, row hiding or driver are created on a partial binding.
            if (binding.Failures != null)
            {
                return;
            }

            // Fetched once and passed to every AcquireUnderlaid call for all fifteen labels.
            Material hudMaterial = VanillaFonts.HudClockMaterial();
            for (int i = 0; i < _labels.Length; i++)
            {
                TextMeshProUGUI label = _labels[i];
                _texts[i] = new HudDecodeText(label);

                // Swap in an underlaid copy of the stock material; the copy is released
                // with the attachment.
                Material stock = label.fontSharedMaterial;
                Material outlined = VanillaFonts.AcquireUnderlaid(stock, hudMaterial);
                // Only a distinct copy is recorded, so ReleaseOtherStock never releases the
                // label's stock material.
                if (outlined != null && !ReferenceEquals(outlined, stock))
                {
                    _underlaid[i] = outlined;
                    label.fontSharedMaterial = outlined;
                    label.UpdateMeshPadding();
                }
            }

            for (int row = 0; row < RowCount; row++)
            {
                // Captured before any alpha write, so the prefab's authored barcode tint stays the
                // base for every later alpha.
                _barcodeColors[row] = _barcodes[row].color;
                // Rows start hidden, with that state recorded, which matches the stack's starting
                // SinkShown of false on every row.
                WriteActive(_rowNodes[row], ref _rowActive[row], false);
            }

            // The driver stays disabled until Post receives the first item.
            _driver = Instance.AddComponent<HudPickupRowsDriver>();
            _driver.Bind(this);
            _driver.enabled = false;
        }

        /// <summary>
        /// Measures the lane before posting, so the stack's capacity reflects the current floor and
        /// ceiling when the queue is served, then wakes the driver to animate the new row.
        /// </summary>
        public void Post(in HudPickupRowItem item)
        {
            if (!Alive)
            {
                return;
            }

            // Read the lane now and mark this display step, so Step does not read it again
            // within the same step.
            _laneStep = HudMotionStep.Index(0f, Time.unscaledTime);
            ReadLane();
            _stack.Post(item);
            _driver.enabled = true;
        }

        /// <summary>
        /// Hides every shown row through the stack and stops the driver; the null check covers a
        /// construction that stopped at binding failures.
        /// </summary>
        public void Clear()
        {
            _stack.Clear(this);
            if (_driver != null)
            {
                _driver.enabled = false;
            }
        }

        /// <summary>
        /// A new lane is not measured here but on the next Post or the next display step in Step.
        /// Clearing it restores the no-lane geometry at once, with a base of 0 and four rows.
        /// </summary>
        public void SetLane(IHudPickupLane lane)
        {
            _lane = lane;
            if (lane == null)
            {
                _stack.SetLane(float.NaN, float.NaN);
            }
        }

        /// <summary>
        /// Called by the driver each frame. The lane is measured at most once per display step, and
        /// a false return tells the driver to stop.
        /// </summary>
        internal bool Step()
        {
            if (!Alive)
            {
                return false;
            }

            int step = HudMotionStep.Index(0f, Time.unscaledTime);
            if (step != _laneStep)
            {
                _laneStep = step;
                ReadLane();
            }

            return _stack.Advance(this);
        }

        /// <summary>
        /// The uint cast rejects negative rows as well as rows past the pool; for example, -1
        /// becomes 4294967295.
        /// </summary>
        public void SetRowShown(int row, bool shown)
        {
            if ((uint)row >= RowCount)
            {
                return;
            }

            WriteActive(_rowNodes[row], ref _rowActive[row], shown);
        }

        /// <summary>
        /// Sets only the y of anchoredPosition, so the row keeps its authored x.
        /// </summary>
        public void SetRowOffset(int row, float up)
        {
            if ((uint)row >= RowCount || !Alive)
            {
                return;
            }

            // The row's y-position inside the shared Rows container.
            RectTransform rect = _rowRects[row];
            Vector2 anchored = rect.anchoredPosition;
            anchored.y = up;
            rect.anchoredPosition = anchored;
        }

        /// <summary>
        /// Stages 0 to 2 show the matching mask and block sprites. Any other stage, such as Settled
        /// (-1) after the reveal, disables the reveal image, the mask and the blocks together, so
        /// the row's labels show unmasked.
        /// </summary>
        public void SetRowStage(int row, int stage)
        {
            if ((uint)row >= RowCount || !Alive)
            {
                return;
            }

            bool worked = (uint)stage < 3u;
            if (worked)
            {
                _reveals[row].sprite = _maskSprites[stage];
                _blocks[row].sprite = _blocksSprites[stage];
            }

            // The enables follow the stage, so a missed transition cannot leave the mask or
            // the block cover partly visible.
            WriteEnabled(_reveals[row], ref _revealOn[row], worked);
            WriteEnabled(_masks[row], ref _maskOn[row], worked);
            WriteEnabled(_blocks[row], ref _blocksOn[row], worked);
        }

        public void SetRowName(int row, bool small)
        {
            if ((uint)row >= RowCount || !Alive)
            {
                return;
            }

            // Only the name line changes size; the head and number lines keep their prefab sizes.
            _labels[TextIndex(row, HudPickupRowLine.Name)].fontSize = small ? SmallNamePx : NamePx;
        }

        public void WriteRowText(int row, HudPickupRowLine line, HudDecodeLine text)
        {
            // Line values outside 0 to 2 are rejected in the same way as out-of-range rows.
            if ((uint)row >= RowCount || (uint)(int)line >= LineCount || !Alive)
            {
                return;
            }

            _texts[TextIndex(row, line)].Write(text);
        }

        public void SetRowBarcode(int row, int pattern, float alpha)
        {
            if ((uint)row >= RowCount || !Alive)
            {
                return;
            }

            Image image = _barcodes[row];
            // A pattern outside 0 to 7, such as the -1 used before the barcode starts, disables
            // the image without touching its sprite or color.
            bool enable = (uint)pattern < 8u;
            if (enable)
            {
                image.sprite = _barcodeSprites[pattern];
                Color color = _barcodeColors[row];
                color.a = alpha;
                image.color = color;
            }

            WriteEnabled(image, ref _barcodeOn[row], enable);
        }

        protected override void Drive(HudMotionCue cue)
        {
            // No passthrough wake to mute: the tween driver is the row model's own.
        }

        /// <summary>
        /// Drops the lane and returns each underlaid material; each slot is nulled before release,
        /// so a second call releases nothing twice.
        /// </summary>
        protected override void ReleaseOtherStock()
        {
            _lane = null;
            for (int i = 0; i < _underlaid.Length; i++)
            {
                Material released = _underlaid[i];
                if (!ReferenceEquals(released, null))
                {
                    _underlaid[i] = null;
                    VanillaFonts.ReleaseUnderlaid(released);
                }
            }
        }

        /// <summary>
        /// Measures the floor's top and the ceiling's bottom relative to the Rows base and hands
        /// both to the stack, which ignores an unchanged pair. A null or destroyed floor or ceiling
        /// yields NaN, meaning no edge.
        /// </summary>
        private void ReadLane()
        {
            IHudPickupLane lane = _lane;
            if (lane == null)
            {
                return;
            }

            lane.Read(out RectTransform floor, out RectTransform ceiling);
            // Corner 1 (top-left) of the floor and corner 0 (bottom-left) of the ceiling are the
            // two edges that face the rows.
            _stack.SetLane(EdgeAboveRows(floor, 1), EdgeAboveRows(ceiling, 0));
        }

        // Height of one world corner of the rect above the base of the Rows container's rect;
        // corners[0] is bottom-left and corners[1] top-left. NaN when the rect is missing.
        private float EdgeAboveRows(RectTransform rect, int corner)
        {
            if (rect == null)
            {
                return float.NaN;
            }

            rect.GetWorldCorners(_corners);
            // Example: a world corner that lands at local y 30 in a Rows rect whose yMin is -50
            // gives 80.
            return _rows.InverseTransformPoint(_corners[corner]).y - _rows.rect.yMin;
        }

        private static Sprite SpriteOf(Image image)
        {
            return image != null ? image.sprite : null;
        }

        private static int TextIndex(int row, HudPickupRowLine line)
        {
            // Example: row 2 with a line value of 1 gives index 7.
            return row * LineCount + (int)line;
        }

        private static string Child(string row, string child)
        {
            return row + "/" + child;
        }

        /// <summary>
        /// The explicit interface member forwards to the public Post, so both paths get the same
        /// liveness check and lane read.
        /// </summary>
        void IHudPickupRowsView.Post(in HudPickupRowItem item)
        {
            Post(item);
        }
    }

    /// <summary>
    /// Steps the pickup rows every frame and disables itself once the stack reports nothing
    /// pending.
    /// </summary>
    internal sealed class HudPickupRowsDriver : MonoBehaviour
    {
        /// <summary>
        /// The flag is static, so only the first failure across all driver instances is logged.
        /// </summary>
        private static bool _warned;

        private HudPickupRowsPrefabAttachment _rows;

        internal void Bind(HudPickupRowsPrefabAttachment rows)
        {
            _rows = rows;
        }

        /// <summary>
        /// When the binding is null or Step returns false (nothing pending, or the attachment is
        /// not alive), the component disables itself until Post enables it again.
        /// </summary>
        private void Update()
        {
            try
            {
                if (_rows == null || !_rows.Step())
                {
                    enabled = false;
                }
            }
            catch (Exception ex)
            {
                // Stop driving rather than throwing every frame; log once for a field report.
                enabled = false;
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("[TelleTec] HUD drop-off rows failed to step (further failures are not logged): " + ex);
                }
            }
        }
    }

    /// <summary>
    /// Pure planning model for the pickup row stack: up to four shown rows out of a five-row
    /// pool, the capacity left between the lane floor and ceiling, the row slides, and a
    /// waiting queue. No engine objects, so tests can drive a fake
    /// <see cref="IHudPickupRowSink"/> with a scripted clock.
    /// </summary>
    internal sealed class HudPickupRowStack
    {
        /// <summary>
        /// MaxShown caps the capacity, and PoolSize adds one row for a row that is exiting while
        /// four others are shown. WaitingCapacity is only the list's initial size, not a limit.
        /// </summary>
        internal const int MaxShown = 4;
        internal const int PoolSize = 5;
        internal const int WaitingCapacity = 20;

        // Row geometry in pixels above the base of the Rows container. LaneTop4 is the top
        // used when no ceiling is laned.
        internal const float RowHeight = 48f;
        /// <summary>
        /// With RowHeight 48, the 60-pixel pitch leaves a 12-pixel gap between stacked rows;
        /// LaneGap is the clearance kept from the floor and the ceiling.
        /// </summary>
        internal const float Pitch = 60f;
        internal const float LaneGap = 20f;
        /// <summary>
        /// 228 equals 3 * Pitch + RowHeight, the top of four rows stacked from base 0.
        /// </summary>
        internal const float LaneTop4 = 228f;

        /// <summary>
        /// Passed to BeginLines as the head text of every row.
        /// </summary>
        private const string HeadLabel = "[ACQUIRED]";
        /// <summary>
        /// Seeded into the integer write gates on fill; it lies far outside the stage, key and
        /// pattern ranges, so the first Write pass sends those values.
        /// </summary>
        private const int Unwritten = int.MinValue;

        private readonly Func<float> _clock;
        private readonly float _headAlpha;
        private readonly float _dim;

        private readonly Row[] _rows = new Row[PoolSize];
        private readonly System.Collections.Generic.List<HudPickupRowItem> _waiting = new System.Collections.Generic.List<HudPickupRowItem>(WaitingCapacity);

        /// <summary>
        /// _occupied counts rows holding an item, including rows whose start is delayed and rows
        /// that are exiting. _posts numbers the fills, which orders rows by age.
        /// </summary>
        private int _occupied;
        private int _posts;

        // Display capacity, derived in SetLane: four rows at most, fewer when the lane is
        // shorter. _bottom is the offset of the lowest row.
        private float _laneFloor = float.NaN;
        private float _laneCeiling = float.NaN;
        private int _capacity = MaxShown;
        /// <summary>
        /// _bottom is both the slide target of the newest row and the starting offset of a freshly
        /// filled row.
        /// </summary>
        private float _bottom;

        /// <summary>
        /// The clock is read once per public call and that value is shared by the helpers, so one
        /// pass sees a single time.
        /// </summary>
        internal HudPickupRowStack(Func<float> clock, float headAlpha, float dim)
        {
            _clock = clock;
            _headAlpha = headAlpha;
            _dim = dim;
            for (int i = 0; i < PoolSize; i++)
            {
                _rows[i] = new Row(i);
            }
        }

        internal int ShownCount { get { return _occupied; } }
        internal int WaitingCount { get { return _waiting.Count; } }

        /// <summary>
        /// Sets the lane the rows fit into: the floor's top edge and the ceiling's bottom edge,
        /// as offsets above the Rows container's base; NaN means no edge. Unchanged values cost
        /// nothing; changes re-derive the capacity, enforce it, serve the queue and re-target
        /// every slide.
        /// </summary>
        internal void SetLane(float floorTop, float ceilingBottom)
        {
            if (Same(floorTop, _laneFloor) && Same(ceilingBottom, _laneCeiling))
            {
                return;
            }

            _laneFloor = floorTop;
            _laneCeiling = ceilingBottom;
            // The lowest row sits LaneGap above the floor's top and never below the base; for
            // example, a floor top of 40 gives _bottom 60.
            _bottom = float.IsNaN(floorTop) ? 0f : Math.Max(0f, floorTop + LaneGap);

            // Example: a ceiling bottom of 150 gives top 130; with no floor, (130 - 0 - 48) / 60 =
            // 1.37, which floors to 1 and gives a capacity of 2.
            float top = float.IsNaN(ceilingBottom) ? LaneTop4 : Math.Min(LaneTop4, ceilingBottom - LaneGap);
            int capacity = (int)Math.Floor((top - _bottom - RowHeight) / Pitch) + 1;
            // Clamped to 0 to 4. A lane shorter than one row, such as top - bottom = 30, floors
            // (30 - 48) / 60 to -1, so the capacity is 0 and every item queues.
            _capacity = capacity < 0 ? 0 : (capacity > MaxShown ? MaxShown : capacity);

            float now = _clock();
            // Order matters: trimming first can push rows back to the queue, serving then fills
            // any room the new lane gives, and retargeting last aims every slide at the final row
            // set and base.
            EnforceCapacity(now);
            ServeWaiting(now);
            Retarget(now);
        }

        /// <summary>
        /// Queues an item and serves the queue at once; items beyond the capacity wait until a
        /// shown row leaves.
        /// </summary>
        internal void Post(in HudPickupRowItem item)
        {
            // The item joins the back of the queue and rows are filled from the front, so items
            // keep their posting order.
            _waiting.Add(item);
            float now = _clock();
            if (ServeWaiting(now))
            {
                Retarget(now);
            }
        }

        /// <summary>
        /// Serves the queue, re-targets slides and writes every shown row, hiding rows that
        /// wait or are gone. Returns whether any row or waiting item is pending, so the driver
        /// can stop once the stack empties.
        /// </summary>
        internal bool Advance(IHudPickupRowSink sink)
        {
            // One time value serves the whole pass, so serving, staging, text and offsets agree.
            float now = _clock();

            // Gone rows are freed here, before the loop, so the loop hides them in this same pass.
            if (ServeWaiting(now))
            {
                Retarget(now);
            }

            for (int i = 0; i < PoolSize; i++)
            {
                Row row = _rows[i];
                int stage = row.Occupied ? HudPickupRowTimeline.Stage(row.A, row.E, now) : HudPickupRowTimeline.Gone;

                // Rows whose delayed start has not arrived, and gone rows, are hidden; all other
                // rows, including exiting ones, are written.
                if (stage == HudPickupRowTimeline.Gone || stage == HudPickupRowTimeline.Waiting)
                {
                    Hide(sink, row);
                    continue;
                }

                Write(sink, row, stage, now);
            }

            // Exiting rows keep the stack pending until ServeWaiting frees them, so the driver
            // runs until the last exit finishes.
            return _occupied > 0 || _waiting.Count > 0;
        }

        /// <summary>
        /// Resets to no rows or queue, hiding every shown row.
        /// </summary>
        internal void Clear(IHudPickupRowSink sink)
        {
            // The lane, the capacity and the post counter survive a Clear; only the rows and the
            // queue reset.
            for (int i = 0; i < PoolSize; i++)
            {
                Row row = _rows[i];
                row.Occupied = false;
                Hide(sink, row);
            }

            _occupied = 0;
            _waiting.Clear();
        }

        // ---------------------------------------------------------------- row fill

        private void Fill(Row row, HudPickupRowItem item, float now, float start)
        {
            // Seeds advance by 4 per fill, one each for head, name, number and barcode; for
            // example, the third fill uses 12, 13, 14 and 15, never overlapping another fill's
            // seeds.
            _posts++;
            int seed = _posts * 4;

            row.Occupied = true;
            row.Item = item;
            row.Seq = _posts;
            row.A = start;
            // The exit starts 3.5 s after the start; EnforceCapacity may later pull it forward to
            // begin the exit early.
            row.E = HudPickupRowTimeline.ExitStart(start);
            row.Seed = seed;
            row.Barcode = item.Barcode;
            // An item value of -1 keeps the locked barcode at the dim alpha instead of full alpha.
            row.DimBarcode = item.Value == -1;
            row.Small = item.SmallName;
            // A new row starts already at the base with no slide; Retarget then moves the older
            // rows up.
            row.From = _bottom;
            row.To = _bottom;
            row.SlideStart = now;

            HudPickupRowItem.BeginLines(item, HeadLabel, _headAlpha, _dim, row.Head, row.Name, row.Number);

            // Unwritten gates, so the first display pass writes everything.
            row.TextKey = Unwritten;
            row.SmallWritten = Unwritten;
            row.StageWritten = Unwritten;
            row.PatternWritten = Unwritten;
            row.AlphaWritten = float.NaN;
            row.OffsetWritten = float.NaN;
            row.HeadWritten = Unwritten;
            row.NameWritten = Unwritten;
            row.NumberWritten = Unwritten;
        }

        // ------------------------------------------------------------------ write

        private void Write(IHudPickupRowSink sink, Row row, int stage, float now)
        {
            int index = row.Index;

            // SinkShown mirrors the sink, so Write and Hide each call SetRowShown only when the
            // state changes.
            if (!row.SinkShown)
            {
                // Show the node before its first writes.
                sink.SetRowShown(index, true);
                row.SinkShown = true;
            }

            int small = row.Small ? 1 : 0;
            if (small != row.SmallWritten)
            {
                row.SmallWritten = small;
                sink.SetRowName(index, row.Small);
            }

            // The offset is compared exactly; once a slide ends, Offset returns To itself, so the
            // writes stop.
            float offset = Offset(row, now);
            if (offset != row.OffsetWritten)
            {
                row.OffsetWritten = offset;
                sink.SetRowOffset(index, offset);
            }

            if (stage != row.StageWritten)
            {
                row.StageWritten = stage;
                sink.SetRowStage(index, stage);
            }

            // The key changes only at step boundaries, so the three lines are re-decoded once per
            // step rather than every frame.
            int key = HudPickupRowTimeline.TextKey(row.A, row.E, now);
            if (key != row.TextKey)
            {
                row.TextKey = key;
                // Each line gets its own seed; the number line scrambles to digits only.
                HudPickupRowTimeline.ApplyText(row.Head, key, row.Seed, false, _dim);
                HudPickupRowTimeline.ApplyText(row.Name, key, row.Seed + 1, false, _dim);
                HudPickupRowTimeline.ApplyText(row.Number, key, row.Seed + 2, true, _dim);
            }

            if (row.Head.Version != row.HeadWritten)
            {
                row.HeadWritten = row.Head.Version;
                sink.WriteRowText(index, HudPickupRowLine.Head, row.Head);
            }

            if (row.Name.Version != row.NameWritten)
            {
                row.NameWritten = row.Name.Version;
                sink.WriteRowText(index, HudPickupRowLine.Name, row.Name);
            }

            if (row.Number.Version != row.NumberWritten)
            {
                row.NumberWritten = row.Number.Version;
                sink.WriteRowText(index, HudPickupRowLine.Number, row.Number);
            }

            // The barcode pattern and alpha follow the timeline; write only on change.
            HudPickupRowTimeline.BarcodeState(
                row.Barcode, row.DimBarcode, row.A, row.E, now, row.Seed + 3, _dim,
                out int pattern, out float alpha);
            if (pattern != row.PatternWritten || alpha != row.AlphaWritten)
            {
                row.PatternWritten = pattern;
                row.AlphaWritten = alpha;
                sink.SetRowBarcode(index, pattern, alpha);
            }
        }

        /// <summary>
        /// A row that was never shown, or is already hidden, produces no sink call.
        /// </summary>
        private static void Hide(IHudPickupRowSink sink, Row row)
        {
            if (!row.SinkShown)
            {
                return;
            }

            row.SinkShown = false;
            sink.SetRowShown(row.Index, false);
        }

        // --------------------------------------------------------------- pool ops

        private Row FreeRow()
        {
            for (int i = 0; i < PoolSize; i++)
            {
                if (!_rows[i].Occupied)
                {
                    return _rows[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Only model state changes here; hiding the sink row is left to Advance or Clear.
        /// </summary>
        private void Free(Row row)
        {
            row.Occupied = false;
            _occupied--;
        }

        private static bool Stays(Row row, float now)
        {
            // A row counts toward the capacity until its exit starts; its slot frees only once
            // it is gone.
            return row.Occupied && now < row.E;
        }

        // ------------------------------------------------------- queue / capacity

        private bool ServeWaiting(float now)
        {
            // present counts rows that have not begun their exit; exiting rows take a pool slot
            // but no capacity.
            int present = 0;
            for (int i = 0; i < PoolSize; i++)
            {
                Row row = _rows[i];
                if (row.Occupied && HudPickupRowTimeline.Stage(row.A, row.E, now) == HudPickupRowTimeline.Gone)
                {
                    Free(row);
                }
                else if (Stays(row, now))
                {
                    present++;
                }
            }

            bool served = false;
            // Serving stops at the capacity or when the pool has no free row; for example, a
            // capacity of 4 with four staying rows and one exiting row leaves the queue waiting.
            while (_waiting.Count > 0 && present < _capacity)
            {
                Row free = FreeRow();
                if (free == null)
                {
                    break;
                }

                // A row served while others are occupied starts 0.12 s later, so arrivals
                // served together do not reveal in lockstep.
                Fill(free, _waiting[0], now, _occupied > 0 ? now + 0.12f : now);
                _waiting.RemoveAt(0);
                _occupied++;
                present++;
                served = true;
            }

            return served;
        }

        // A lowered lane can leave more rows than the capacity holds: the oldest row starts
        // its exit at once if it has started, otherwise the newest goes back to the front of
        // the queue.
        private void EnforceCapacity(float now)
        {
            // Each pass removes one row from the present count, either by starting its exit or by
            // requeueing it, so the loop ends once present reaches the capacity.
            while (true)
            {
                int present = 0;
                Row oldest = null;
                Row newest = null;
                for (int i = 0; i < PoolSize; i++)
                {
                    Row row = _rows[i];
                    if (!Stays(row, now))
                    {
                        continue;
                    }

                    present++;
                    if (oldest == null || row.Seq < oldest.Seq)
                    {
                        oldest = row;
                    }

                    if (newest == null || row.Seq > newest.Seq)
                    {
                        newest = row;
                    }
                }

                if (present <= _capacity)
                {
                    return;
                }

                // oldest cannot be null here, because present exceeds a capacity of at least 0.
                // Example: the capacity drops from 4 to 2 with four started rows, and two passes
                // set E = now on the two oldest rows.
                if (now >= oldest.A)
                {
                    oldest.E = now;
                }
                else
                {
                    // Inserting at the front keeps the requeued item ahead of later arrivals.
                    _waiting.Insert(0, newest.Item);
                    Free(newest);
                }
            }
        }

        // ------------------------------------------------------------- geometry

        private void Retarget(float now)
        {
            // The newest row sits at _bottom, and each older row sits one Pitch higher per newer
            // occupied row; for example, with three rows the oldest targets _bottom + 120. Exiting
            // rows and rows whose start is delayed count as newer too.
            for (int i = 0; i < PoolSize; i++)
            {
                Row row = _rows[i];
                if (!row.Occupied)
                {
                    continue;
                }

                int newer = 0;
                for (int j = 0; j < PoolSize; j++)
                {
                    if (_rows[j].Occupied && _rows[j].Seq > row.Seq)
                    {
                        newer++;
                    }
                }

                float target = _bottom + newer * Pitch;
                if (target != row.To)
                {
                    // A changed target restarts the slide from the current eased position, so a
                    // retarget in the middle of a slide does not jump.
                    row.From = Offset(row, now);
                    row.To = target;
                    row.SlideStart = now;
                }
            }
        }

        private static float Offset(Row row, float now)
        {
            // Example: 0.06 s into the 0.12 s slide, t is 0.5; from t 1 onward, To is returned
            // exactly.
            float t = (now - row.SlideStart) / HudPickupRowTimeline.SlideSeconds;
            if (t >= 1f)
            {
                return row.To;
            }

            return row.From + (row.To - row.From) * HudEasing.Evaluate(HudEase.OutCubic, t);
        }

        // Both measurements can be NaN at once (no lane);
        // plain != treats that pair as changed on every pass, and an unchanged
        // lane must cost no work.
        private static bool Same(float a, float b)
        {
            return a == b || (float.IsNaN(a) && float.IsNaN(b));
        }

        /// <summary>
        /// A mutable pool entry reused across fills; Index ties it to one sink row and never
        /// changes.
        /// </summary>
        private sealed class Row
        {
            internal readonly int Index;

            internal bool Occupied;
            internal HudPickupRowItem Item;
            internal int Seq;

            /// <summary>
            /// A is the reveal start and E the exit start, both in clock seconds.
            /// </summary>
            internal float A;
            internal float E;
            internal int Seed;
            internal int Barcode;
            internal bool DimBarcode;
            internal bool Small;

            /// <summary>
            /// From eases to To over SlideSeconds, beginning at SlideStart.
            /// </summary>
            internal float From;
            internal float To;
            internal float SlideStart;

            // What the sink currently shows, so writes fire only on change.
            internal bool SinkShown;

            // Write-path gates, seeded to "unwritten" on fill.
            internal int TextKey;
            internal int SmallWritten;
            internal int StageWritten;
            internal int PatternWritten;
            internal float AlphaWritten;
            internal float OffsetWritten;
            internal int HeadWritten;
            internal int NameWritten;
            internal int NumberWritten;

            internal readonly HudDecodeLine Head = new HudDecodeLine(24);
            internal readonly HudDecodeLine Name = new HudDecodeLine(28);
            internal readonly HudDecodeLine Number = new HudDecodeLine(8);

            internal Row(int index)
            {
                Index = index;
            }
        }
    }

    /// <summary>
    /// Pure timing for the pickup stack: a row reveals in steps from its start, holds for
    /// <see cref="HoldSeconds"/>, then exits in steps and is gone. Stage drives the reveal
    /// visuals, TextKey the text decode and scramble, BarcodeState the barcode.
    /// </summary>
    internal static class HudPickupRowTimeline
    {
        /// <summary>
        /// Stage values other than the reveal and exit steps 0 to 2: Settled between the reveal and
        /// the exit, Waiting before the start, and Gone after the exit.
        /// </summary>
        internal const int Settled = -1;
        internal const int Waiting = -2;
        internal const int Gone = -3;

        // How long a row holds after its start before its exit begins.
        internal const float HoldSeconds = 3.5f;

        // Duration of a row slide.
        internal const float SlideSeconds = 0.12f;

        // Text key before the text starts decoding.
        internal const int TextCleared = -1;

        /// <summary>
        /// The reveal and the exit each take three steps, as counted by HudMotionStep.Index.
        /// </summary>
        private const int RevealSteps = 3;
        private const int ExitSteps = 3;

        // Text starts decoding one step after the row appears and locks by the last step.
        private const int TextStartStep = 1;
        private const int FirstLockStep = 1;
        private const int LastLockStep = RevealSteps + 1;

        // The barcode swaps through patterns from the first step until it locks.
        private const int BarcodeStartStep = 1;
        private const int BarcodeLockStep = RevealSteps + 1;

        // Exit keys for the text: scramble steps offset by HideKeyBase; HideSeed varies the
        // barcode swaps during the exit.
        private const int HideKeyBase = 16;
        private const int HideSeed = 789269139;

        /// <summary>
        /// Example: a row starting at 10.0 s begins its exit at 13.5 s.
        /// </summary>
        internal static float ExitStart(float a)
        {
            return a + HoldSeconds;
        }

        /// <summary>
        /// Step indices 0, 1 and 2 after a give stages 0, 1 and 2, and later steps give Settled
        /// until e. During the exit the stage counts down 2, 1, 0, replaying the reveal sprites in
        /// reverse, and then becomes Gone.
        /// </summary>
        internal static int Stage(float a, float e, float now)
        {
            if (now < a)
            {
                return Waiting;
            }

            if (now < e)
            {
                int step = HudMotionStep.Index(a, now);
                return step < RevealSteps ? step : Settled;
            }

            int hide = HudMotionStep.Index(e, now);
            return hide < ExitSteps ? ExitSteps - 1 - hide : Gone;
        }

        /// <summary>
        /// Before e, the key is the step index minus 1, so index 0 gives TextCleared and indices 1
        /// to 5 give keys 0 to 4, which then holds. From e, exit steps 0, 1 and 2 give keys 16, 17
        /// and 18, which then holds.
        /// </summary>
        internal static int TextKey(float a, float e, float now)
        {
            if (now >= e)
            {
                int hide = HudMotionStep.Index(e, now);
                return HideKeyBase + (hide < RevealSteps ? hide : RevealSteps - 1);
            }

            int step = HudMotionStep.Index(a, now) - TextStartStep;
            if (step < 0)
            {
                return TextCleared;
            }

            return step < LastLockStep ? step : LastLockStep;
        }

        /// <summary>
        /// Keys of 16 and above scramble by exit step; smaller keys, including TextCleared, decode
        /// with lock steps 1 to 4.
        /// </summary>
        internal static bool ApplyText(HudDecodeLine line, int key, int seed, bool digitsOnly, float unlockedFactor)
        {
            if (key >= HideKeyBase)
            {
                return line.Scramble(key - HideKeyBase, seed, digitsOnly, unlockedFactor);
            }

            return line.Decode(key, FirstLockStep, LastLockStep, seed, digitsOnly, unlockedFactor);
        }

        /// <summary>
        /// Four phases: hidden (pattern -1, alpha 0) at step 0, swapping patterns at dim alpha
        /// during steps 1 to 3, locked to the row's own pattern from step 4 until e, then swapping
        /// again at dim alpha with the seed mixed with HideSeed.
        /// </summary>
        internal static void BarcodeState(
            int own,
            bool dimOwn,
            float a,
            float e,
            float now,
            int seed,
            float dim,
            out int pattern,
            out float alpha)
        {
            if (now >= e)
            {
                pattern = HudBarcode.SwapIndex(own, HudMotionStep.Index(e, now), seed ^ HideSeed);
                alpha = dim;
                return;
            }

            int step = HudMotionStep.Index(a, now);
            if (step < BarcodeStartStep)
            {
                pattern = -1;
                alpha = 0f;
                return;
            }

            if (step < BarcodeLockStep)
            {
                pattern = HudBarcode.SwapIndex(own, step - BarcodeStartStep, seed);
                alpha = dim;
                return;
            }

            // Locked: the row's own pattern, dimmed when the item asks for it.
            pattern = own;
            alpha = dimOwn ? dim : 1f;
        }
    }
}
