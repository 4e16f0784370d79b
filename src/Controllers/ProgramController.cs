/*
 * Exposes an authorized Web API controller that lists, reads, updates, patches, inserts and
 * deletes program records through ProgramRepository, and returns strings built by that repository
 * for a program id or a pair of type keys. Every action except Get_new_program_noAsync follows one
 * sequence: read the login user name, build a repository on the shared context tagged with that
 * user, the repository name and the action name, check an Auth permission, call the repository,
 * copy its DidError, ErrorMessage and Message into the response, log the response and close the
 * repository. Read actions other than the list accept either general or batch rights, and every
 * write action needs edit rights. Failures are reported in the response's DidError, ErrorMessage
 * and Message fields rather than through a thrown exception, except where the two SQL actions let
 * one escape.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using static SBPUTIL.util;
using Newtonsoft.Json;
using System.Web.Http.OData;

using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using LandeTo.Responses;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API's Authorize attribute rejects unauthenticated requests before any action runs; the
    /// finer permission checks through Auth happen inside each action.
    /// </summary>
    [Authorize]
    public class ProgramController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only refers to the repository for the
        /// action in progress; most actions close it on whichever exit path they take.
        /// </summary>
        private ProgramRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every ProgramRepository that instance
        /// builds, so all actions on one instance share the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled at the start of each action and passed to the repository so the repository knows
        /// who is acting.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository constructor as its name; marked as required.
        /// </summary>
        private string repository_name = "Program"; //必填
        /// <summary>
        /// Copied into the Controller field of responses and used as the controller tag in each
        /// WriteNLog call, in every action except Get_new_program_noAsync.
        /// </summary>
        private string Controller = "Program"; //必填
        /// <summary>
        /// Only the context is created here; repositories are built per action because each one
        /// takes the login user and the action name.
        /// </summary>
        public ProgramController()
        {
            sbpDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// Returns one page of programs matching optional filters. Every filter parameter defaults
        /// to empty and is skipped when empty, so a call with no arguments keeps the predicate true
        /// and matches all rows; pageSize, pageNumber, permission_no, page_name and order_type go
        /// to QueryAsync unchanged, and pageSize and pageNumber are also echoed back on the
        /// response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<programViewModel>> GetListsAsync(string permission_no = "", string page_name = "", string program_no = "", string bus_type_key = "", string program_type_key = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var action = "GetListsAsync";

            // Token驗證
            loginUserName = GetLoginUserName();
            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<programViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Listing needs CanPermission alone; unlike GetAsync, batch rights do not open it.
                // The repository is closed before returning because this early return skips the
                // final block.
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                #region 生成Lamda Like
                // Both starters default to true. A LinqKit ExpressionStarter replaces its default
                // with the first expression added instead of combining with it, so predicateOr
                // does not match everything once a keyword is given, and predicateAnd stays true
                // when no filter applies.
                var predicateAnd = PredicateBuilder.New<programViewModel>(true);
                var predicateOr = PredicateBuilder.New<programViewModel>(true);
                if (!string.IsNullOrEmpty(program_no))
                {
                    // program_no filters by prefix: program_no = "AB" keeps AB01 and ABX but not
                    // XAB.
                    predicateAnd = predicateAnd.And(p => p.program_no.StartsWith(program_no));
                }
                if (!string.IsNullOrEmpty(bus_type_key))
                {
                    predicateAnd = predicateAnd.And(p => p.bus_type_key == bus_type_key);
                }
                if (!string.IsNullOrEmpty(program_type_key))
                {
                    predicateAnd = predicateAnd.And(p => p.program_type_key == program_type_key);
                }
                // A row passes the keyword group if any one of eight fields matches; the two key
                // fields must equal the keyword exactly while the text fields only need to contain
                // it. The group is then ANDed onto the specific filters, so program_no = "AB" with
                // keyword = "x" keeps rows whose number starts with AB and whose name,
                // description, SQL or another listed field matches x.
                if (!string.IsNullOrEmpty(keyword))
                {
                    predicateOr = predicateOr.Or(p => p.program_no.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.program_desc.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.program_name.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.bus_type_key == keyword);
                    predicateOr = predicateOr.Or(p => p.bus_type.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.program_type_key == keyword);
                    predicateOr = predicateOr.Or(p => p.program_type.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.sql_statement.Contains(keyword));
                    predicateAnd = predicateAnd.And(predicateOr);
                }
                #endregion

                // The combined predicate is handed to the repository together with the paging and
                // ordering arguments; failure is checked through DidError right after.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicateAnd, permission_no, page_name, order_type);

                // A repository error ends the action here with its messages copied into the
                // response, and the repository is closed because this return bypasses the final
                // block.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count and PageRows from the returned page,
                // so 45 and 20 give the message "Total of records: 45,current of records:20"; a
                // count below 1 gives the no-data message instead.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() < 1)
                {
                    response.Message = $"查詢無資料";
                }
                else
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
            }
            catch (Exception ex)
            {
                //手動攔截其他錯誤
                response.DidError = true;

                // Any exception becomes an error response; the repository is closed here because
                // DidError is now true and the final close is skipped.
                response.ErrorMessage = ex.GetException();
                response.Message = $"查詢失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only a run with no error reaches this close; each error path inside the try has
            // already closed the repository, so Close runs once per call. Successful responses are
            // logged whole at Warn level.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Fetches one program by exact program_no. The filter is built before the try block
        /// because it does not touch the repository.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<programViewModel>> GetAsync(string id)
        {
            var action = "GetAsync";

            // Token驗證
            loginUserName = GetLoginUserName();
            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<programViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #region 生成Linq toEntity格式
            var filter = PredicateBuilder.New<programViewModel>(true);
            filter = filter.And(p => p.program_no == id);
            #endregion

            try
            {
                // Reading a single program is allowed with either the general or the batch
                // permission.
                if (!(Auth.CanPermission() || Auth.CanBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A repository error returns at once with its messages; otherwise the result stays
                // in Model whatever it holds.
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

                // Error fields are cleared explicitly so a success response carries an empty
                // ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // Whether anything was found is decided by the repository's row count, not by
                // checking Model for null; a count below 1 is still a success, only with the
                // no-data message.
                if (myRepository.GetTotalRows() < 1)
                {
                    response.Message = $"查詢無資料";
                }
                else
                {
                    response.Message = $"查詢成功";
                }   
            }
            catch (Exception ex)
            {
                //手動攔截其他錯誤
                response.DidError = true;

                response.ErrorMessage = ex.GetException();
                response.Message = $"查詢失敗";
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
        /// Replaces a program with the request body, whose key is overwritten by the route id. The
        /// body is logged at Info before the permission check, so refused requests still leave
        /// their payload in the log.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<programViewModel>> UpdateAsync(string id, programViewModel entity)
        {
            var action = "UpdateAsync";

            // Token驗證
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<programViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // 強制把request key 放到 model key
            entity.program_no = id;
            try
            {
                // Every write action requires CanEditPermission or CanEditBatch.
                if (!(Auth.CanEditPermission() || Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update stages the change and SaveAsync commits it with a description naming the
                // id; the outcome is read from DidError below, and an exception falls to the catch
                // block.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");
                // 如果沒有錯誤，回應成功訊息
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the request body with the route id imposed on it, not a
                    // fresh read from storage; PatchAsync rereads instead.
                    response.Model = entity;
                }
                else
                {
                    //如果有錯誤，回應錯誤原因                
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                //手動攔截其他錯誤
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = $"更新{id}失敗";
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
        /// Applies a partial update: only the properties present in the request's Delta are
        /// changed, and the row is read again after saving so the caller sees the stored state.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<programViewModel>> PatchAsync(string id, Delta<programViewModel> entity)
        {
            var action = "PatchAsync";

            // Token驗證
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<programViewModel>(); // 設定回應model
            response.Controller = Controller;
            response.Action = action;
            #region 生成Linq toEntity格式
            var filter = PredicateBuilder.New<programViewModel>(true);
            filter = filter.And(p => p.program_no == id);
            #endregion

            // Declared outside the try so it exists for the whole method; it stays null when no
            // row matches.
            programViewModel data = null;
            try
            {
                if (!(Auth.CanEditPermission() || Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The current row is loaded first because Delta.Patch needs an existing object to
                // copy the changed properties onto; properties absent from the request keep their
                // stored values.
                data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    //更新
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing row is reported by setting the repository's own error fields, so
                    // the shared check below handles it the same as a save failure; Message keeps
                    // whatever the repository already held.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = $"查無資料異常";
                }

                // 如果沒有錯誤，回應成功訊息
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reads the row again with the same filter after the save, so the response
                    // shows what was stored rather than the in-memory object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    //如果有錯誤，回應錯誤原因                 
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                //手動攔截其他錯誤
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = $"更新失敗";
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
        /// Adds a new program from the request body, using the program_no inside the body as its
        /// key, and returns the posted object as Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<programViewModel>> InsertAsync(programViewModel entity)
        {
            var action = "InsertAsync";

            // Token驗證
            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<programViewModel>(); // 設定回應model
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!(Auth.CanEditPermission() || Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A body that could not be bound arrives as null; that case is turned into a
                // repository error so the common branch below reports it.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync($"新增{entity.program_no}");
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = $"查無資料來源資料";
                }


                // 如果沒有錯誤，回應成功訊息
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    //如果有錯誤，回應錯誤原因                
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                //手動攔截其他錯誤
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = $"新增失敗";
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
        /// Deletes the program with the given program_no after loading it, since DeleteAsync takes
        /// the entity itself rather than the key.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<programViewModel>> DeleteAsync(string id)
        {
            var action = "DeleteAsync";

            // Token驗證
            loginUserName = GetLoginUserName();
            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<programViewModel>(); // 設定回應model
            response.Controller = Controller;
            response.Action = action;
            #region 生成Linq toEntity格式
            var filter = PredicateBuilder.New<programViewModel>(true);
            filter = filter.And(p => p.program_no == id);
            #endregion

            try
            {
                if (!(Auth.CanEditPermission() || Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                var data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // Deleting an id that does not exist counts as success: DidError is forced
                    // false and Model ends up null, so callers must look at Model or Message to
                    // tell the two cases apart.
                    myRepository.DidError = false;
                    myRepository.Message = $"查無資料";
                }
                // 如果沒有錯誤，回應成功訊息
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On a real delete the response carries the record as it was loaded before
                    // removal.
                    response.Model = data;
                }
                else
                {
                    //如果有錯誤，回應錯誤原因                
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                //手動攔截其他錯誤
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = $"刪除失敗";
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
        /// Attribute routing maps api/Program/get_insert_sql/{id} here, and the string
        /// Get_insert_sqlAsync returns for the id becomes Model. There is no try/catch, so an
        /// exception leaves the method instead of becoming a DidError response.
        /// </summary>
        [HttpGet]
        [Route("api/Program/get_insert_sql/{id}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string id)
        {
            var action = "getInsertSQLAsync";

            // Token驗證
            loginUserName = GetLoginUserName();

            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Same read permission as GetAsync: general or batch rights.
            if (!(Auth.CanPermission() || Auth.CanBatch()))
            {
                response.DidError = true;
                response.ErrorMessage = $"無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Model is assigned before the error check, so an error response still carries
            // whatever the repository returned.
            response.Model = await myRepository.Get_insert_sqlAsync(id);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // Closed in the error branch because the final block only runs on success.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Mirrors getInsertSQLAsync for api/Program/get_update_sql/{id}, returning the string from
        /// Get_update_sqlAsync, also without a try/catch.
        /// </summary>
        [HttpGet]
        [Route("api/Program/get_update_sql/{id}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string id)
        {
            var action = "getUpdateSQLAsync";

            // Token驗證
            loginUserName = GetLoginUserName();
            myRepository = new ProgramRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>(); // 設定回應model
            response.Controller = Controller;
            response.Action = action;

            if (!(Auth.CanPermission() || Auth.CanBatch()))
            {
                response.DidError = true;
                response.ErrorMessage = $"無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // As in getInsertSQLAsync, Model is set before DidError is checked and is kept on
            // error.
            response.Model = await myRepository.Get_update_sqlAsync(id);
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
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Routed under api/tb_program rather than api/Program, with both route segments required.
        /// The repository is built from the context alone, so no user name, repository name or
        /// action reaches it, and this action neither logs, tags the response with Controller and
        /// Action, nor closes the repository.
        /// </summary>
        [HttpGet]
        [Route("api/tb_program/get_new_program_noAsync/{bus_type_key}/{program_type_key}")]
        public async Task<SingleModelResponse<string>> Get_new_program_noAsync(string bus_type_key, string program_type_key)
        {
            myRepository = new ProgramRepository(sbpDbContext);
            var response = new SingleModelResponse<string>();//設定回應model

            // A refusal returns without logging, since this action writes no log entries on any
            // path.
            if (!(Auth.CanPermission() || Auth.CanBatch()))
            {
                response.DidError = true;
                response.ErrorMessage = $"無權限執行";
                response.Message = $"執行失敗";
                return response;
            }

            // Model takes the repository's result before DidError is checked, so an error response
            // can still carry a value.
            response.Model = await myRepository.Get_new_program_noAsync(bus_type_key, program_type_key);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            return response;
        }
    }
}
