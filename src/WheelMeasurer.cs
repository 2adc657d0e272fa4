/*
 * Drives a WheelController through test moves and records each one into WheelMeasurementResults.
 * Execute builds fresh results, homes the wheel to position 0, then steps one slot at a time
 * forward around every slot and back again in reverse. After each move it records the elapsed time
 * and the approach correction. An exception from any move is stored in the results, the wheel is
 * reset, and the partial results are returned.
 */
using System;
using System.Windows.Forms;

namespace USB.FilterWheel.Controller
{
    class WheelMeasurer
    {
        private readonly WheelController _wc;
        private readonly bool _onlyShortMoves;
        private WheelMeasurementResults _results;

        public WheelMeasurer(WheelController wc, bool onlyShortMoves)
        {
            _wc = wc;
            _onlyShortMoves = onlyShortMoves;
        }

        public WheelMeasurementResults Execute()
        {
            // Fresh results on each Execute keep runs from mixing.
            _results = new WheelMeasurementResults(_wc);
            try
            {
                MeasurePulses();
            }
            catch (Exception e)
            {
                _results.AddException(e);
                // ResetWheel blocks until the wheel reports position 1 again, or its polling runs
                // out.
                _wc.ResetWheel();
            }

            return _results;
        }

        private void MeasurePulses()
        {
            // Starting at 0 means each pulse measurement is a one-slot move from a known slot.
            _wc.GotoPosition(0);
            MeasurePulses(WheelDirection.Forward);
            MeasurePulses(WheelDirection.Reverse);
        }

        private void MeasureTimings()
        {
            // See the same times computed for forwards and reverse slots
            int maxSlots = _onlyShortMoves ? (_wc.Slots/2) : (_wc.Slots - 1); 
            // For example, with 5 slots, short moves give only distance 2; otherwise distances 2
            // to 4 are used.
            for (int i = 2; i <= maxSlots; i++)
            {
                MeasureMoveTimings(i, WheelDirection.Forward);
                MeasureMoveTimings(i, WheelDirection.Reverse);    
            }
        }

        private void MeasureMoveTimings(int distance, WheelDirection direction)
        {
            // We move distance steps a number of times we update the current position between movements. Every slots/distance 
            // movements, we also move the wheel without recording to maintain the correct position
            int totalDisplacement = 0;
            int slots = _wc.Slots;
            for (int n = 0; n < slots; n++)
            {
                // With 6 slots and distance 2, three moves bring the wheel back to its start; an
                // unrecorded one-slot step then shifts it so the later moves visit the other
                // slots.
                if (totalDisplacement%slots == 0 && totalDisplacement > 0)
                {
                    MoveWheel(1, direction, record: false);
                }
                MoveWheel(distance, direction);
                totalDisplacement += distance;
            }
        }

        private void MoveWheel(int distance, WheelDirection direction, bool record = true)
        {
            Application.DoEvents();
            // GetPosition reports 0 for an unknown position as well as for the first slot.
            int target = _wc.GetPosition() + distance * (direction == WheelDirection.Forward ? 1 : -1);
            target = Renormalize(target);

            TimeSpan elapsedMovement = _wc.GotoPosition(target, direction);
            int pulses = _wc.GetApproachDetail();

            if (record)
            {
                _results.AddTiming(target, direction, distance, elapsedMovement, pulses);
            }
        }

        private int Renormalize(int target)
        {
            // The % operator keeps the dividend's sign, e.g. -1 % 5 is -1, which becomes 4.
            target %= _wc.Slots;
            if (target < 0)
                target += _wc.Slots;

            return target;
        }

        private void MeasurePulses(WheelDirection direction)
        {
            // With 5 slots, forward targets are 1, 2, 3, 4, 0 and reverse targets are 4, 3, 2, 1,
            // 0; each is one slot from the last, and the wheel ends at 0.
            for (int target = 1; target <= _wc.Slots; target++)
            {
                // repeat test in the same way test fixture does
                int position = target;
                if (direction == WheelDirection.Reverse)
                {
                    position = _wc.Slots - position;
                }
                position %= _wc.Slots;

                TimeSpan elapsedMovement = _wc.GotoPosition(position, direction);
                // The approach detail is 0 on firmware older than 3.2.7.
                int pulses = _wc.GetApproachDetail();
                _results.AddTiming(position, direction, 1, elapsedMovement, pulses);
                Application.DoEvents();
            }
        }
    }
}
