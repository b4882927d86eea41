/*
 * Returns the first process in Process.GetProcesses order whose ID is absent from the snapshot
 * list, or null when every running ID is already listed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AppStore.Utils
{
    internal class ProcessUrl
    {
        /// <summary>
        /// 取列表之后新启动的进程（如安装程序启动的子进程），没有返回 null
        /// </summary>
        public static Process CheckProcessRe(List<Process> oldProcess)
        {
            // An empty snapshot makes every process new, so the first running process is returned.
            // An ID reused since the snapshot counts as old.
            var oldIds = new HashSet<int>(oldProcess.Select(p => p.Id));
            foreach (var process in Process.GetProcesses())
            {
                if (!oldIds.Contains(process.Id))
                {
                    return process;
                }
            }
            return null;
        }
    }
}
