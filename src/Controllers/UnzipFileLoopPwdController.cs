/*
 * Exposes the password rows tied to an unzip-file loop over HTTP: a filtered, paged list, single
 * fetch, full update, partial patch, insert and delete, plus two endpoints that return an INSERT
 * or UPDATE SQL script built by the repository. Every action follows the same sequence: read the
 * login name, build a fresh UnzipFileLoopPwdRepository on the shared context, fill the response's
 * Controller and Action, check the Auth permission, call the repository, then copy its DidError,
 * ErrorMessage and Message into the response. Reads need Auth.CanBatch and writes need
 * Auth.CanEditBatch. Errors are logged at Error level, successes at Warn level with the serialized
 * response, and the repository is closed on each of these paths.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using Newtonsoft.Json;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using LinqKit;
using LandeTo.Responses;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Besides this attribute, which admits only authenticated callers, every action runs its own
    /// Auth check, so a signed-in user without batch rights still gets an error response rather
    /// than data.
    /// </summary>
    [Authorize]
    public class UnzipFileLoopPwdController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of each action with a repository tagged with that action's name,
        /// so it must be built before any use inside the action, and every exit path calls Close on
        /// it.
        /// </summary>
        UnzipFileLoopPwdRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this instance
        /// builds.
        /// </summary>
        SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;

        string loginUserName;
        /// <summary>
        /// Passed to each repository as its name, alongside the user and action names.
        /// </summary>
        string repository_name = "UnzipFileLoopPwd";
        /// <summary>
        /// Copied unchanged, leading space included, into every response and log call.
        /// </summary>
        string Controller = " UnzipFileLoopPwd";

        /// <summary>
        /// Only opens the context; the user name and repository are set later, inside each action.
        /// </summary>
        public UnzipFileLoopPwdController() : base()
        {
            //1.step  connect dababase
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of rows whose exec_file_seq matches, optionally narrowed by a keyword,
        /// with total and page row counts and a summary message.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<unzip_file_loop_pwdViewModel>> GetListsAsync(long exec_file_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            // The repository receives the current user and action, so work done through it is tied
            // to this request.
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new ListModelResponse<unzip_file_loop_pwdViewModel>();
            // Controller and Action are set before the permission check, so even a rejected call
            // returns a labelled response.
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //4.step 驗證operation

                if (Auth.CanBatch() == false)
                {
                    // Permission-denied path: the response carries a fixed error text, is logged,
                    // the repository is closed, and Model stays unset.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //4.step  查詢參數規範
                response.PageSize = pageSize;
                // The paging values are echoed as received; how 0 for size or number is handled is
                // left to QueryAsync.
                response.PageNumber = pageNumber;

                //1.step  initial predicate
                var predicate = PredicateBuilder.New<unzip_file_loop_pwdViewModel>(true);

                //2.step 查詢參數規範
                var second = PredicateBuilder.New<unzip_file_loop_pwdViewModel>(true);
                // The starting true is replaced by this first condition, so every query is limited
                // to the given exec_file_seq.
                predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);

                //2.step   declare where condition
                if (!string.IsNullOrEmpty(keyword))
                {
                    // With LinqKit's ExpressionStarter, the first Or replaces the starter's
                    // initial true, so second becomes an OR of the six Contains tests rather than
                    // something that is always true.
                    second = second.Or(p => p.job01.Contains(keyword));
                    second = second.Or(p => p.job02.Contains(keyword));
                    second = second.Or(p => p.job03.Contains(keyword));
                    second = second.Or(p => p.lc01.Contains(keyword));
                    second = second.Or(p => p.lc02.Contains(keyword));
                    second = second.Or(p => p.lc03.Contains(keyword));
                    // The keyword group is ANDed onto the exec_file_seq filter. For example,
                    // exec_file_seq 7 with keyword "ab" matches a row with exec_file_seq 7 whose
                    // lc02 contains "ab", while a row with exec_file_seq 8 never matches. With an
                    // empty or null keyword, second is never used.
                    predicate = predicate.And(second);
                }

                //4.step 查詢
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                // The repository reports failures through DidError rather than by throwing, so the
                // flag has to be checked after each call.
                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the count the repository holds for the whole filter, while PageRows
                // counts only the rows returned; for example, 53 matches read with page size 10
                // give TotalRows 53 and PageRows 10.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message depends on the repository's total, not on the page: a page past the
                // end can come back empty but still report records.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料", "");
            }
            catch (Exception ex)
            {
                // Any exception turns into an error response instead of propagating; the
                // repository is closed here, and because DidError is now true the closing block
                // below is skipped.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success path: the whole response, rows included, is logged at Warn level before the
            // repository is closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Fetches the single row whose file_loop_seq equals id; Model stays null when no row
        /// matches.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<unzip_file_loop_pwdViewModel>> GetAsync(int id)
        {
            string action = "GetAsync";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new SingleModelResponse<unzip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //2.step   declare where condition
            var predicate = PredicateBuilder.New<unzip_file_loop_pwdViewModel>(true);
            // The filter is built before the try block because it does not touch the repository.
            predicate = predicate.And(p => p.file_loop_seq == id);

            try
            {
                //4.step 驗證operation

                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync goes through the repository, which records any failure in
                // DidError instead of throwing.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError == true)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Set explicitly so a successful call always returns an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";


                // Which message is chosen depends on GetTotalRows as kept by the repository after
                // SingleOrDefaultAsync.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢成功", "");
                else
                    response.Message = string.Format("查詢無資料", "");
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗", "");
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
        /// Replaces the row identified by id with the posted view model and returns that same
        /// object as Model once the save succeeds.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<unzip_file_loop_pwdViewModel>> UpdateAsync(int id, unzip_file_loop_pwdViewModel entity)
        {
            string action = "UpdateAsync";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the permission check, so rejected
            // requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new SingleModelResponse<unzip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any file_loop_seq in the body, so the URL alone decides
            // which row is updated.
            entity.file_loop_seq = id;

            try
            {
                //4.step 驗證operation

                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only marks the entity in the repository; nothing reaches the database
                // until SaveAsync below, which receives a description built from the id.
                myRepository.Update(entity);

                await myRepository.SaveAsync(string.Format("更新{0}", id));

                // On success, ErrorMessage and Message come from the repository rather than being
                // cleared here.
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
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
        /// Applies only the properties set in the Delta to the stored row, saves, then reads the
        /// row again so the response shows what is stored.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<unzip_file_loop_pwdViewModel>> PatchAsync(int id, Delta<unzip_file_loop_pwdViewModel> entity)
        {
            string action = "PatchAsync";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new SingleModelResponse<unzip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //1.step  initial predicate
            var filter = PredicateBuilder.New<unzip_file_loop_pwdViewModel>(true);


            //2.step   declare where condition
            filter = filter.And(p => p.file_loop_seq == id);

            // Declared outside the try so the not-found branch can test it for null.
            unzip_file_loop_pwdViewModel viewModel = null;
            try
            {
                //4.step 驗證operation

                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Loading the current row first makes unchanged properties keep their stored
                // values; a full Update with the body alone would overwrite them.
                viewModel = await myRepository.SingleOrDefaultAsync(filter);

                if (viewModel != null)
                {
                    // Delta.Patch copies onto viewModel only the properties the client sent; all
                    // others keep the loaded values.
                    entity.Patch(viewModel);
                    myRepository.Update(viewModel);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is turned into a repository error, so the shared DidError
                    // check below returns it as a failure with Model unset.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Second query with the same filter, so Model holds the row as read after the
                    // save.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新失敗", "");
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
        /// Adds the posted row, saves it, and returns the posted object as Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<unzip_file_loop_pwdViewModel>> InsertAsync(unzip_file_loop_pwdViewModel entity)
        {
            string action = "InsertAsync";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new SingleModelResponse<unzip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //4.step 驗證operation

                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body, for example JSON that did not bind, is reported through the
                // repository's error fields instead of being passed to InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.file_loop_seq));
                }
                else
                {
                    // Routing this through the repository lets the single DidError check below
                    // handle both outcomes.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is the posted object itself, so it shows any values the insert and
                    // save set on that object.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗", "");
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
        /// Deletes the row whose file_loop_seq equals id and returns the deleted row as Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<unzip_file_loop_pwdViewModel>> DeleteAsync(int id)
        {
            string action = "DeleteAsync";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new SingleModelResponse<unzip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //1.step  initial predicate
            var filter = PredicateBuilder.New<unzip_file_loop_pwdViewModel>(true);


            //2.step   declare where condition
            filter = filter.And(p => p.file_loop_seq == id);

            try
            {
                //4.step 驗證operation

                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗", "");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The row is loaded first because the repository's DeleteAsync takes an entity,
                // not a key.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Unlike PatchAsync, a missing row here counts as success: DidError stays
                    // false, Model is null, and only Message reports that nothing was found.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On a real delete, this is the entity as loaded before removal.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("刪除失敗", "");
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

        #region 取得SQL語法

        /// <summary>
        /// Synchronous endpoint on an explicit route that returns, as a string in Model, the INSERT
        /// SQL the repository builds for one file_loop_seq; only Auth.CanBatch is required because
        /// nothing is written.
        /// </summary>
        [HttpGet]
        [Route("api/UnzipFileLoopPwd/get_insert_sql/{file_loop_seq}")]
        public SingleModelResponse<string> getInsertSQL(long file_loop_seq)
        {
            string action = "getInsertSQL";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //4.step 驗證operation

            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // There is no try block here, so an exception from get_insert_sql propagates and the
            // repository is not closed.
            response.Model = myRepository.get_insert_sql(file_loop_seq);

            if (myRepository.DidError == true)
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
        /// Same as getInsertSQL, but on its own route and returning the UPDATE SQL for the given
        /// file_loop_seq.
        /// </summary>
        [HttpGet]
        [Route("api/UnzipFileLoopPwd/get_update_sql/{file_loop_seq}")]
        public SingleModelResponse<string> getUpdateSQL(long file_loop_seq)
        {
            string action = "getUpdateSQL";

            //2.step  initial connect
            loginUserName = GetLoginUserName();
            myRepository = new UnzipFileLoopPwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //3.step  create response basemodel
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //4.step 驗證operation

            if (Auth.CanBatch() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗", "");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Success or failure is read only from the repository's DidError flag after the call.
            response.Model = myRepository.get_update_sql(file_loop_seq);

            if (myRepository.DidError == true)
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

        #endregion
    }
}
