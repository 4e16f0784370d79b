/*
 * Exposes authorized Web API GET endpoints for table-set entries: two return SQL text built by
 * TableSetRepository for the entry with a given exec_table_seq, and two return the largest
 * sequence numbers within an exec_group. Each action reads the login user name, builds a new
 * TableSetRepository over the controller's single CommSBPEntities context, and checks
 * Auth.CanBatch(). It then calls the repository and copies its DidError, ErrorMessage and Message
 * into a SingleModelResponse. These actions write no log entries.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using SBPBatchSettingData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated for any action; each action also requires Auth.CanBatch() to
    /// return true.
    /// </summary>
    [Authorize]
    public class TableSetController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository in every action, so it is tied to that action's name and
        /// the current login user.
        /// </summary>
        private TableSetRepository myRepository;
        /// <summary>
        /// Created once per controller instance and shared by every repository the actions build.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private string loginUserName;
        private string repository_name = "TableSet";
        /// <summary>
        /// Copied onto the responses of the two SQL actions; the two max-sequence actions leave
        /// Controller and Action unset.
        /// </summary>
        private string Controller = " TableSet";
        public TableSetController()
        {
            sbpDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// Serves GET api/TableSet/get_insert_sql?exec_table_seq=...; the Model is the SQL string
        /// from Get_insert_sqlAsync.
        /// </summary>
        [HttpGet]
        [Route("api/TableSet/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_table_seq)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new TableSetRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // On refusal the action returns before the repository is queried, so Model stays null.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            // Model is set before the error check, so an error response still carries whatever the
            // repository returned.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_table_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                return response;
            }
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            return response;
        }

        /// <summary>
        /// Same flow as getInsertSQLAsync, but the Model comes from Get_update_sqlAsync.
        /// </summary>
        [HttpGet]
        [Route("api/TableSet/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_table_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new TableSetRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            response.Model = await myRepository.Get_update_sqlAsync(exec_table_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                return response;
            }
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            return response;
        }

        /// <summary>
        /// Returns the largest exec_table_seq for exec_group as a long; the optional min and max
        /// bounds are passed on unchanged, including null.
        /// </summary>
        [HttpGet]
        [Route("api/TableSet/get_max_exec_table_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_table_seq(string exec_group, int? min_exec_table_seq, int? max_exec_table_seq)
        {

            loginUserName = GetLoginUserName();
            // The action name is passed as a literal here, and it is not copied onto the response.
            myRepository = new TableSetRepository(sbpDbContext, loginUserName, repository_name, "get_max_exec_table_seq");
            SingleModelResponse<long> response = new SingleModelResponse<long>();
            // On refusal Model keeps the default long value 0, which a caller must tell apart from
            // a real result by checking DidError.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            response.Model = await myRepository.Get_max_exec_table_seq(exec_group, min_exec_table_seq, max_exec_table_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On error both ErrorMessage and Message carry the repository's ErrorMessage,
                // unlike the SQL actions, which pass the repository's Message.
                response.Message = myRepository.ErrorMessage;
                return response;
            }
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            return response;
        }


        /// <summary>
        /// Returns the largest exec sequence number recorded for exec_group as a long; it uses the
        /// same permission and error handling as get_max_exec_table_seq.
        /// </summary>
        [HttpGet]
        [Route("api/TableSet/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(string exec_group)
        {

            loginUserName = GetLoginUserName();
            myRepository = new TableSetRepository(sbpDbContext, loginUserName, repository_name, "get_max_exec_seq");
            SingleModelResponse<long> response = new SingleModelResponse<long>();
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            // A failed lookup still leaves whatever value the repository returned in Model, so
            // callers should check DidError before using it.
            response.Model = await myRepository.Get_max_exec_seq(exec_group);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                return response;
            }
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            return response;
        }

    }
}
