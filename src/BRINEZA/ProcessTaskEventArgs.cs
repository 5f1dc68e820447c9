/*
 * Carries the result of one processed task to event handlers: an error flag, the TaskInfo
 * concerned and a processing text.
 */
using System;

namespace BRINEZA
{
    public class ProcessTaskEventArgs : EventArgs
    {
        public bool error;        
        public TaskInfo taskinfo;
        public string processinfo;

        public ProcessTaskEventArgs(bool error, TaskInfo taskinfo, string processinfo)
        {
            this.error = error;            
            this.taskinfo = taskinfo;
            this.processinfo = processinfo;
        }
    }
}
