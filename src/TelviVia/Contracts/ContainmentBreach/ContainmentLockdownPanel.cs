/*
 * Animates a lockdown gate in one of two modes. Sliding mode moves child halves between open and
 * closed local positions, while root mode moves the whole object between two world positions.
 * Prepare or PrepareSlidingHalves must be called first to choose the mode and record the
 * positions. Close and OpenAndDestroy then start an eased coroutine through Restart, which stops
 * any running animation so only one runs at a time. The NavMeshObstacle is armed only after a
 * close finishes, and it is disarmed as soon as opening starts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Facility.Shared;

namespace TelviVia.Contracts.ContainmentBreach
{
    internal sealed class ContainmentLockdownPanel : MonoBehaviour
    {
        private const float GateCloseDuration = 0.28f;
        private const float GateOpenDuration = 0.42f;

        private NavMeshObstacle _obstacle;
        private Coroutine _routine;
        private bool _slidingMode;
        /// <summary>
        /// The panel's own list. PrepareSlidingHalves copies the given halves into it, so later
        /// changes to the passed list have no effect here.
        /// </summary>
        private readonly List<SlidingHalf> _halves = new List<SlidingHalf>();
        private Vector3 _openPosition;
        private Vector3 _closedPosition;

        internal void PrepareSlidingHalves(List<SlidingHalf> halves, NavMeshObstacle obstacle)
        {
            _slidingMode = true;
            _obstacle = obstacle;
            _halves.Clear();
            if (halves != null)
            {
                _halves.AddRange(halves);
            }

            // In sliding mode the root never moves, so both root positions are just its current
            // position.
            _closedPosition = transform.position;
            _openPosition = transform.position;

            foreach (SlidingHalf half in _halves)
            {
                if (half.Transform != null)
                {
                    // Halves start at their open spot. They are then hidden and the obstacle is
                    // disarmed, so a prepared gate is invisible and passable until Close.
                    half.Transform.localPosition = half.OpenLocalPosition;
                }
            }

            ApplyJambClips();
            SetObstacleArmed(false);
            SetGateVisible(false);
        }

        private void OnDestroy()
        {
            foreach (SlidingHalf half in _halves)
            {
                half.Clipper?.Dispose();
            }
        }

        private void ApplyJambClips()
        {
            foreach (SlidingHalf half in _halves)
            {
                half.Clipper?.Apply();
            }
        }

        internal void Prepare(Vector3 openPosition, Vector3 closedPosition, NavMeshObstacle obstacle = null)
        {
            _slidingMode = false;
            _obstacle = obstacle;
            _openPosition = openPosition;
            _closedPosition = closedPosition;
            transform.position = _openPosition;
            SetObstacleArmed(false);
        }

        internal void Close()
        {
            if (_slidingMode)
            {
                // The halves are made visible here because PrepareSlidingHalves and a finished
                // opening leave them hidden.
                ApplyJambClips();
                SetGateVisible(true);
                Restart(AnimateHalves(true, GateCloseDuration, false));
                return;
            }

            // The animation starts from the current position, so a close that interrupts an
            // opening continues from wherever the gate stopped.
            Restart(AnimateRoot(transform.position, _closedPosition, GateCloseDuration, false, true));
        }

        internal void OpenAndDestroy()
        {
            // The obstacle is disarmed immediately, before the opening animation runs, so
            // navigation can pass while the gate slides open.
            SetObstacleArmed(false);
            if (_slidingMode)
            {
                Restart(AnimateHalves(false, GateOpenDuration, true));
                return;
            }

            Restart(AnimateRoot(transform.position, _openPosition, GateOpenDuration, true, false));
        }

        /// <summary>
        /// Stopping the previous coroutine also cancels its pending Destroy, so calling Close after
        /// OpenAndDestroy keeps the gate alive.
        /// </summary>
        private void Restart(IEnumerator routine)
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
            }
            _routine = StartCoroutine(routine);
        }

        private IEnumerator AnimateHalves(bool closing, float duration, bool destroyWhenDone)
        {
            // Start positions come from the halves' current positions, so an interrupted animation
            // resumes without a jump. A missing half records zero and is skipped when moving.
            Vector3[] from = new Vector3[_halves.Count];
            Vector3[] to = new Vector3[_halves.Count];
            for (int i = 0; i < _halves.Count; i++)
            {
                SlidingHalf half = _halves[i];
                from[i] = half.Transform != null ? half.Transform.localPosition : Vector3.zero;
                to[i] = closing ? half.ClosedLocalPosition : half.OpenLocalPosition;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamping handles the last frame, where elapsed overshoots duration. For example,
                // elapsed 0.3 over a duration of 0.28 gives t = 1.
                float t = Ease(Mathf.Clamp01(elapsed / duration));
                for (int i = 0; i < _halves.Count; i++)
                {
                    Transform half = _halves[i].Transform;
                    if (half != null)
                    {
                        half.localPosition = Vector3.Lerp(from[i], to[i], t);
                    }
                }
                ApplyJambClips();
                yield return null;
            }

            // The halves snap to their exact targets after the loop. With zero duration the loop
            // never runs and this snap is the only move.
            for (int i = 0; i < _halves.Count; i++)
            {
                Transform half = _halves[i].Transform;
                if (half != null)
                {
                    half.localPosition = to[i];
                }
            }
            ApplyJambClips();

            // A close arms the obstacle only once the gate is fully shut. An opening hides the
            // halves and turns off their colliders once fully open.
            if (closing)
            {
                SetObstacleArmed(true);
            }
            else
            {
                SetGateVisible(false);
            }

            if (destroyWhenDone)
            {
                Destroy(gameObject);
            }
        }

        private IEnumerator AnimateRoot(Vector3 from, Vector3 to, float duration, bool destroyWhenDone, bool armObstacle)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                transform.position = Vector3.Lerp(from, to, Ease(Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }

            transform.position = to;
            if (armObstacle)
            {
                SetObstacleArmed(true);
            }
            if (destroyWhenDone)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Cubic ease-out: the gate moves fast at first and slows at the end. For example, t = 0.5
        /// gives 1 - 0.125 = 0.875.
        /// </summary>
        private static float Ease(float t)
        {
            return 1f - Mathf.Pow(1f - t, 3f);
        }

        private void SetGateVisible(bool visible)
        {
            foreach (SlidingHalf half in _halves)
            {
                if (half.Transform == null)
                {
                    continue;
                }
                // The true argument includes inactive children, so renderers and colliders under
                // disabled objects are toggled too.
                foreach (Renderer renderer in half.Transform.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                    {
                        renderer.enabled = visible;
                    }
                }
                foreach (Collider collider in half.Transform.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null)
                    {
                        collider.enabled = visible;
                    }
                }
            }
        }

        private void SetObstacleArmed(bool armed)
        {
            if (_obstacle == null)
            {
                return;
            }

            _obstacle.enabled = armed;
        }

        /// <summary>
        /// Pairs a half's Transform with its closed and open local targets and an optional clipper.
        /// The panel applies the clipper after each move and disposes it in OnDestroy.
        /// </summary>
        internal struct SlidingHalf
        {
            internal readonly Transform Transform;
            internal readonly Vector3 ClosedLocalPosition;
            internal readonly Vector3 OpenLocalPosition;
            internal readonly SlidingLeafJambClipper Clipper;

            internal SlidingHalf(Transform transform, Vector3 closedLocalPosition, Vector3 openLocalPosition)
                : this(transform, closedLocalPosition, openLocalPosition, null)
            {
            }

            internal SlidingHalf(Transform transform, Vector3 closedLocalPosition, Vector3 openLocalPosition, SlidingLeafJambClipper clipper)
            {
                Transform = transform;
                ClosedLocalPosition = closedLocalPosition;
                OpenLocalPosition = openLocalPosition;
                Clipper = clipper;
            }
        }
    }
}
