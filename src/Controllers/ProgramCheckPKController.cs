/*
 * Serves HTTP endpoints to list, read, update, patch, insert and delete program_check_pk records,
 * which are keyed by program_no and column_id, and two more endpoints that return generated insert
 * and update SQL text. Every action follows the same sequence. It records its action name and the
 * login user, builds a new ProgramCheckPKRepository over the controller's shared database context,
 * checks a permission, calls the repository, and then copies the repository's DidError,
 * ErrorMessage and Message into a response envelope. Read actions need Auth.CanBatch and write
 * actions need Auth.CanEditBatch. Each path that builds a response logs it at Error level on
 * failure or Warn level on success, and closes the repository once.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace LandeTo.Controllers
{
    using LinqKit;
    using Newtonsoft.Json;
    using SBPBatchSettingData.Models;
    using SBPBatchSettingData.Repository;
    using SBPBatchSettingData.ViewModel;
    using SBPUTIL;
    using LandeTo.Responses;
    using System.Linq;
    using System.Web.Http.OData;

    /// <summary>
    /// Authorize only requires an authenticated caller. The batch permissions are checked inside
    /// each action through Auth, and a denial still returns a normal response with DidError set
    /// rather than an HTTP error status.
    /// </summary>
    [Authorize]
    public class ProgramCheckPKController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it always refers to the repository built for
        /// the current call; it has to be assigned before any Close in that action.
        /// </summary>
        ProgramCheckPKRepository myRepository;

        /// <summary>
        /// Created once per controller instance and handed to every repository this controller
        /// builds, so all repository work in a request shares this one context.
        /// </summary>
        CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// Given to the repository constructor as its name, whereas Controller below is the value
        /// copied into every response and log entry; the two hold the same text but serve separate
        /// roles.
        /// </summary>
        string repository_name = "ProgramCheckPK";

        string Controller = "ProgramCheckPK";

        public ProgramCheckPKController()
        {
            // Only the context is created here; repositories are built per action because each one
            // receives that action's name and user.
            drarovioDbContext = new CommSBPEntities();
        }

        #region RestFul Function

        /// <summary>
        /// 取得清單資料
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<program_check_pkViewModel>> GetListsAsync(string program_no,string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name goes to the repository, into the response and into the log tag, so
            // it should match the method name for log searches.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<program_check_pkViewModel> response = new ListModelResponse<program_check_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                #region 權限
                // A failed permission check returns early with DidError set. The repository is
                // closed here because the shared close at the end of the method is never reached
                // on this path.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // Paging values are echoed back unchanged and passed straight to QueryAsync, so
                // the meaning of the zero defaults is decided by the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // A LinqKit starter created with true falls back to that default only when no
                // condition is ever added. The first And or Or replaces it, so the keyword group
                // below becomes a real OR rather than true OR something.
                var filter = PredicateBuilder.New<program_check_pkViewModel>(true);
                var Keywordfilter = PredicateBuilder.New<program_check_pkViewModel>(true);

                // The program condition is always applied, even without a keyword, so the list is
                // limited to a single program_no.
                filter = filter.And(p => p.program_no == program_no);


                if (!String.IsNullOrEmpty(keyword))
                {
                    // Keyword terms are ORed with each other and then ANDed onto the program
                    // condition. For example, program_no "P1" with keyword "ID" matches rows of P1
                    // whose program_no, check_pk_column or temp_pk_column contains "ID".
                    Keywordfilter = Keywordfilter.Or(p => p.program_no.Contains(keyword));
                    Keywordfilter = Keywordfilter.Or(p => p.check_pk_column.Contains(keyword));
                    Keywordfilter = Keywordfilter.Or(p => p.temp_pk_column.Contains(keyword));
                    filter = filter.And(Keywordfilter);
                }

                // The repository reports failure through its DidError flag rather than by
                // throwing, so the flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository, while PageRows counts the items actually in
                // Model. For example, a repository total of 25 with 10 items in Model gives "Total
                // of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Any exception inside the try becomes an error response carrying the text from
                // util.GetException. The repository is closed here because the success block below
                // is skipped when DidError is true.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this close. Every error path above has already closed
            // the repository, so Close runs once per handled request.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<program_check_pkViewModel>> GetAsync(string program_no,int column_id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_check_pkViewModel> response = new SingleModelResponse<program_check_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built before the try and matches both key parts, so
            // SingleOrDefaultAsync looks for a single record.
            var filter = PredicateBuilder.New<program_check_pkViewModel>(true);
            filter = filter.And(p => p.program_no == program_no && p.column_id == column_id);

            try
            {
                #region 權限
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // Model may be null when nothing matches; that is still treated as a success, and
                // only the message differs.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's GetTotalRows value, not on whether Model
                // is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢成功");
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="column_id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<program_check_pkViewModel>> UpdateAsync(string program_no,int column_id, program_check_pkViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The request body is logged before the permission check, so denied requests still
            // leave their payload in the log.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_check_pkViewModel> response = new SingleModelResponse<program_check_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Keys from the URL overwrite any keys in the body, so the body cannot point the
            // update at another record. For example, a body with program_no "A" sent with
            // program_no "B" and column_id 3 updates B/3.
            entity.program_no = program_no;
            entity.column_id = column_id;

            try
            {
                #region 權限
                // Writes need CanEditBatch, a different permission from the CanBatch used by the
                // read actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // The result of Update and SaveAsync is read afterwards from DidError rather than
                // from a return value. SaveAsync receives a description built from the keys, such
                // as "更新B,3".
                myRepository.Update(entity);


                await myRepository.SaveAsync(string.Format("更新{0},{1}", program_no,column_id));

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response echoes the entity as received, with its keys
                    // overwritten, instead of re-reading the stored row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Close here covers the failure branch, because the shared close at the end
                    // only runs when DidError is false.
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新{0},{1}失敗", program_no, column_id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 更新部分資料
        /// </summary>
        /// <param name="program_no"></param>
        /// <param name="column_id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<program_check_pkViewModel>> PatchAsync(string program_no, int column_id, Delta<program_check_pkViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta object is serialized into the log as it is, before the permission check.
            WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_check_pkViewModel> response = new SingleModelResponse<program_check_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<program_check_pkViewModel>(true);
            // The same key filter is used twice: once to load the row to patch, and again after
            // saving to reload it for the response.
            filter = filter.And(p => p.program_no == program_no  && p.column_id == column_id);
            program_check_pkViewModel resultEntnity = null;


            try
            {
                #region 權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion



                // Delta.Patch copies only the properties the client sent onto the loaded row and
                // leaves the others at their stored values. The merged row is then passed to
                // Update and saved.
                resultEntnity = await myRepository.SingleOrDefaultAsync(filter);
                if (resultEntnity != null)
                {
                    entity.Patch(resultEntnity);
                    myRepository.Update(resultEntnity);
                    await myRepository.SaveAsync(string.Format("更新{0},{1}", program_no, column_id));
                }
                else
                {
                    // A missing row is reported by setting the repository's own error fields, so
                    // it flows into the same error branch as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so the response shows the stored state
                    // rather than the in-memory merged object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success logging and closing work the same way as in the other actions.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<program_check_pkViewModel>> InsertAsync(program_check_pkViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The body is logged before the null check below, so a null body is logged as the JSON
            // literal null.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_check_pkViewModel> response = new SingleModelResponse<program_check_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                #region 權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion



                // A null body is reported through the repository's error fields instead of
                // throwing, which produces an error response with the message "查無資料來源資料".
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // Insert takes no keys from the URL, so the save description uses the keys
                    // from the body.
                    await myRepository.SaveAsync(string.Format("新增{0},{1}", entity.program_no, entity.column_id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success the response returns the same entity object that was submitted.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success logging and closing work the same way as in the other actions.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [HttpDelete]
        public async Task<SingleModelResponse<program_check_pkViewModel>> DeleteAsync(string program_no,int column_id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<program_check_pkViewModel> response = new SingleModelResponse<program_check_pkViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<program_check_pkViewModel>(true);
            filter = filter.And(p => p.program_no == program_no && p.column_id == column_id);

            try
            {
                #region 權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // Delete works on the loaded row, so the key pair must match an existing record
                // before anything is removed.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    // DeleteAsync is followed by SaveAsync, the same two-step pattern the other
                    // write actions use.
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0},{1}", program_no, column_id));
                }
                else
                {
                    // A missing row is not treated as an error here. DidError stays false and
                    // Message becomes "查無資料", so the caller gets a success response with a null
                    // Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success Model holds the row that was deleted, as it was loaded before
                    // removal.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success logging and closing work the same way as in the other actions.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region Custom Function
        /// <summary>
        /// 產生Insert SQL
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/ProgramCheckPK/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string program_no,int column_id)
        {
            // This action and getUpdateSQLAsync use explicit routes under api/ProgramCheckPK,
            // return generated SQL as a string Model, and need only CanBatch.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            // The permission check and repository call here are not inside a try block, so an
            // exception from the repository passes to the caller instead of becoming an error
            // response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            #endregion

            // The SQL text comes from the repository for the given program_no and column_id, and
            // success or failure is read from DidError afterwards.
            response.Model = await myRepository.Get_insert_sqlAsync(program_no,column_id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                // On success ErrorMessage is cleared and Message is taken from the repository.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Close runs here on success; the error branch above has already closed the
            // repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 產生Update SQL
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/ProgramCheckPK/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string program_no,int column_id)
        {
            // Follows the same flow as getInsertSQLAsync, but asks the repository for update SQL
            // for the given keys.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramCheckPKRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            #endregion

            // As with the insert variant, there is no try block around this call, so exceptions
            // pass to the caller.
            response.Model = await myRepository.Get_update_sqlAsync(program_no, column_id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Close runs here on success; the error branch above has already closed the
            // repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        #endregion
    }
}
