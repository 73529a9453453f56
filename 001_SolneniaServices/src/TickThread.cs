using System;
using System.Threading;

namespace Solnenia.Services
{
    internal class TickThread
    {
        Task _parent;

        public TickThread(Task parent)
        {
            _parent = parent;
        }

        //should return false to stop ticking
        public bool TickCycle()
        {
            Timer.Timer _timer = new Timer.Timer();
            _timer.Reset();

            try
            {
                // No subscriber means nothing runs, yet the cycle still continues.
                if (_parent.Tick != null) { _parent.InvokeTick(_parent.Arguments); }
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is reported; the timer gives the milliseconds spent
                // before the failure.
                _parent.Service.Report.ReportTaskError(_parent.TaskKey, "Exception occurred, calling tick of task: " + _parent.Name, ex.Message, _timer.Milliseconds);
                return true; //we keep ticking because task may be doing stupid things
            }
        }
    }
}
