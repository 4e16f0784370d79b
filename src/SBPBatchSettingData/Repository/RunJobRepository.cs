/*
 * Starts a batch job as an external process after checking that the job number exists in tb_job.
 * The three public entry points differ only in which arguments they fill, and they pass empty
 * strings for the rest. All of them call Start, which quotes each argument and adds the login user
 * name as the last one.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 啟動批次作業：執行 Web.config appSettings run_job_command 所指之命令(相對路徑以網站根目錄為準)，
    /// 參數依序為作業編號、job01、job02、job03、exec_group、執行者；不等待作業結束
    /// </summary>
    public class RunJobRepository : Repository<tb_job, jobViewModel>
    {
        public RunJobRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        public void RunByJob(string ssis_job_no)
        {
            Start(ssis_job_no, "", "", "", "");
        }

        public void RunByJobLoop(string ssis_job_no, string job01, string job02, string job03)
        {
            Start(ssis_job_no, job01, job02, job03, "");
        }

        public void RunByExecGroup(string ssis_job_no, string exec_group)
        {
            Start(ssis_job_no, "", "", "", exec_group);
        }

        private void Start(string ssis_job_no, string job01, string job02, string job03, string exec_group)
        {
            // An unknown job number throws InvalidOperationException instead of setting DidError
            // as the base repository's methods do.
            if (!db.Set<tb_job>().AsNoTracking().Any(j => j.ssis_job_no == ssis_job_no))
            {
                throw new InvalidOperationException(string.Format("查無作業{0}", ssis_job_no));
            }
            string command = ConfigurationManager.AppSettings["run_job_command"];
            // Path.Combine returns the command unchanged when it is already an absolute path. A
            // missing setting makes it throw.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, command))
            {
                Arguments = string.Join(" ", new[] { ssis_job_no, job01, job02, job03, exec_group, loginUserName }
                    .Select(a => "\"" + (a ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")),
                UseShellExecute = false
            };
            // The using disposes only the Process object. The started program keeps running, and
            // its exit code is never read.
            using (Process.Start(start))
            {
            }
        }
    }
}
