/*
 * HTTP GET endpoints that start batch runs through RunJobRepository: by one job number, by a job
 * number with three job parameters, or by a job number plus an execution group. Each request first
 * builds a new repository from the shared context and the logged-in user's name, then checks
 * Auth.CanJobExec. Owners also need a non-null result from JobController.GetAsync for the id. The
 * result goes back in a SingleModelResponse tagged with Controller and Action. Failures are logged
 * at Error and successes at Warn, and the repository's Close is called on each branch before
 * returning.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using NLog;
using SBPBatchSettingData;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Applies to all three actions, so anonymous calls are refused before any of the checks below
    /// run.
    /// </summary>
    [Authorize]
    public class RunJobController : BaseApiController
    {
        /// <summary>
        /// Replaced on every request by a repository bound to that request's action name and user.
        /// </summary>
        private RunJobRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to each repository this instance builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private string loginUserName;

        /// <summary>
        /// Passed to every RunJobRepository as its name, while Controller stamps the same value
        /// into each response and log entry.
        /// </summary>
        private string repository_name = "RunJob";
        private string Controller = "RunJob";

        public RunJobController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        [HttpGet]
        [Route("api/RunJob/Get/{id}")]
        public async Task<SingleModelResponse<string>> RunByJob(string id)
        {
            string ssis_job_no = id;
            string action = "RunByJob";
            loginUserName = GetLoginUserName();
            // Built outside the try, so an exception from this constructor reaches the caller
            // instead of becoming an error response.
            myRepository = new RunJobRepository(sbpDbContext, this.loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Callers without job-execution rights get the fixed no-permission message and
                // execution-failed message, with Model left unset.
                if (Auth.CanJobExec() ==false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Only owners go through the lookup. Non-owners who passed CanJobExec start the
                // job directly.
                if (Auth.IsOwner() == true)
                {
                    JobController jj = new JobController();
                    var get_res = await jj.GetAsync(id);

                    // A null lookup result is reported with the same no-permission text as the
                    // CanJobExec failure.
                    if (get_res == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");

                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // No return value is checked. Success means only that this call did not throw.
                myRepository.RunByJob(ssis_job_no);
                // Model and Message carry the same text. For id "J01" both become "J01" followed
                // by the started suffix.
                response.Model = string.Format("{0}已啟動", ssis_job_no);
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = string.Format("{0}已啟動", ssis_job_no);
            }
            catch (Exception e)
            {
                response.DidError = true;
                // The exception's formatted text goes back to the client in ErrorMessage.
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // Closing here is why the success block below must stay guarded by DidError.
                // Otherwise Close would run twice after a failure.
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                // Successful starts are logged at Warn level, with the whole serialized response
                // as the message.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [HttpGet]
        [Route("api/RunJob/GetByJobParm/{id}")]
        public SingleModelResponse<string> RunByJobLoop(string id, string job01, string job02, string job03)
        {
            string ssis_job_no = id;
            string action = "RunByJobLoop";
            loginUserName = GetLoginUserName();
            myRepository = new RunJobRepository(sbpDbContext, this.loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (Auth.CanJobExec() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner() == true)
                {
                    JobController jj = new JobController();
                    // The action is synchronous, so the async lookup runs on a thread-pool thread
                    // and this call blocks until it finishes.
                    var get_res = Task.Run(() => jj.GetAsync(id)).GetAwaiter().GetResult();

                    if (get_res == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");

                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // The three job parameters are passed through unchecked. A missing query value
                // arrives here as null.
                myRepository.RunByJobLoop(ssis_job_no, job01, job02, job03);

                // For /GetByJobParm/J01?job01=a&job02=b&job03=c, the text is "J01-a-b-c" followed
                // by the started suffix. A null parameter formats as empty, giving "J01-a--c" if
                // job02 is absent.
                response.Model = string.Format("{0}-{1}-{2}-{3}已啟動", ssis_job_no, job01, job02, job03);
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = string.Format("{0}-{1}-{2}-{3}已啟動", ssis_job_no, job01, job02, job03);
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [HttpGet]
        [Route("api/RunJob/GetByExecGroupParm/{id}")]
        public SingleModelResponse<string> RunByExecGroup(string id, string exec_group)
        {
            string action = "RunByExecGroup";
            loginUserName = GetLoginUserName();
            myRepository = new RunJobRepository(sbpDbContext, this.loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (Auth.CanJobExec() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner() == true)
                {
                    JobController jj = new JobController();
                    // Same blocking lookup as in RunByJobLoop, keyed by id.
                    var get_res = Task.Run(() => jj.GetAsync(id)).GetAwaiter().GetResult();

                    if (get_res == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");

                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // exec_group comes from the query string and is forwarded as given.
                myRepository.RunByExecGroup(id, exec_group);

                // For id "J01" and exec_group "G2", Model and Message both read "J01-G2" followed
                // by the started suffix.
                response.Model = string.Format("{0}-{1}已啟動", id, exec_group);
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = string.Format("{0}-{1}已啟動", id, exec_group);
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                // As in the other actions, this Close runs only when the try completed without an
                // error response.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

    }
}
