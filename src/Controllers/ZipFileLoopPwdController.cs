/*
 * Serves a Web API for creating, reading, updating, patching and deleting
 * zip_file_loop_pwdViewModel records, plus two endpoints that return SQL text for a record. Every
 * action follows one path: read the login user name, build a new ZipFileLoopPwdRepository on the
 * controller's single database context, check a permission through Auth, call the repository, copy
 * its DidError, ErrorMessage and Message into a response envelope, log the envelope to NLog and
 * Close the repository. Failures are reported inside the envelope with DidError set rather than as
 * HTTP errors. Reads and the SQL-text endpoints need Auth.CanBatch, and writes need
 * Auth.CanEditBatch.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Threading.Tasks;
using LinqKit;
using System.Web.Http.OData;
using LandeTo.Responses;
using Newtonsoft.Json;
using SBPUTIL;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller. The finer read and edit permissions are checked
    /// inside each action through Auth.
    /// </summary>
    [Authorize]
    public class ZipFileLoopPwdController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only describes the current call. Its
        /// DidError, ErrorMessage and Message fields carry results back to the controller in place
        /// of exceptions.
        /// </summary>
        SBPBatchSettingData.Repository.ZipFileLoopPwdRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this instance
        /// builds, so they all share one unit of work.
        /// </summary>
        SBPBatchSettingData.Models.CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// with the repository and action names.
        /// </summary>
        private string loginUserName;
        private string repository_name = "ZipFileLoopPwd";
        /// <summary>
        /// Copied into every response's Controller field and passed to every log call as the
        /// controller label.
        /// </summary>
        private string Controller = " ZipFileLoopPwd";

        /// <summary>
        /// Only the database context is created here. The repository needs the user and action
        /// name, so it is built later inside each action.
        /// </summary>
        public ZipFileLoopPwdController()//建構式
        {
            drarovioDbContext = new SBPBatchSettingData.Models.CommSBPEntities();

        }

        /// <summary>
        /// 查詢 LIST
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<ListModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>> GetListsAsync(long? zip_seq=null,string job01="", string keyword = "", int pageSize = 0, int pageNumber = 0)
        {
            // The action name is passed both to the repository and to every log entry, so it
            // should match the method.
            string action = "GetListsAsync";
            //檢查權限
            loginUserName = GetLoginUserName();
            // The repository is created before the permission check, so every exit path below, the
            // denied path included, has to call Close.
            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Listing is a read, so it needs the batch read permission rather than the edit
                // permission.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back unchanged. Their meaning, including the
                // default of 0, is decided by QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                #region 各種條件的 where
                // In LinqKit, a starter created with true matches every row until a clause is
                // added. So a call with no filters returns all records, and each filter given
                // narrows the result with And.
                LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> search = PredicateBuilder.New<zip_file_loop_pwdViewModel>(true);
                // The keyword group is a separate starter. Its first Or replaces the default true
                // instead of being OR-ed with it, so the group becomes a plain OR of the six
                // Contains tests and does not match everything.
                LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> keywords = PredicateBuilder.New<zip_file_loop_pwdViewModel>(true);
                if (zip_seq.HasValue)
                {
                    // Exact match on zip_seq, added only when the caller supplies a value. A null
                    // leaves the column unfiltered.
                    search = search.And(p => p.zip_seq == zip_seq);
                }
                if (!string.IsNullOrEmpty(job01))
                {
                    // job01 is matched exactly here. The keyword below tests job01 for containment
                    // instead, so both can apply at once.
                    search = search.And(p => p.job01 == job01);
                }

                // A null or empty keyword adds no text search at all.
                if (!String.IsNullOrEmpty(keyword))
                {
                    keywords = keywords.Or(p => p.job01.Contains(keyword));
                    keywords = keywords.Or(p => p.job02.Contains(keyword));
                    keywords = keywords.Or(p => p.job03.Contains(keyword));
                    keywords = keywords.Or(p => p.lc01.Contains(keyword));
                    keywords = keywords.Or(p => p.lc02.Contains(keyword));
                    keywords = keywords.Or(p => p.lc03.Contains(keyword));
                    // The grouped ORs are joined as one term. For example, zip_seq=5 with keyword
                    // "ab" gives zip_seq == 5 AND (job01, job02, job03, lc01, lc02 or lc03
                    // contains "ab").
                    search = search.And(keywords);
                }

                #endregion
                //執行查詢
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, search);
                // The repository reports failure through DidError rather than by throwing, so the
                // flag is checked right after the query. This path closes the repository and
                // returns early, so the final success block does not run.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository, while PageRows counts the rows actually
                // returned in Model. The message below reports both.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A count of zero gives the no-data message but still counts as success, so
                // DidError stays false.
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
                // Any exception becomes an error envelope. util.GetException supplies the error
                // text, and the repository is closed here because the success block below is
                // skipped once DidError is true.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only successful calls reach this close. Every failure path has already closed the
            // repository, so each path closes it exactly once.
            if (!response.DidError)
            {
                // Successful calls are logged at Warn level with the whole serialized response,
                // Model rows included.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }



        /// <summary>
        /// 根據ID 查詢單筆
        /// </summary>
        /// <param name="id"></param>
        [HttpGet]
        public async System.Threading.Tasks.Task<SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>> GetAsync(int id)
        {
            // Reads a single record by key, with the same permission check, error copying and
            // closing pattern as the list action.
            string action = "GetAsync";
            //檢查權限
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;


            #region 各種條件的where
            LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> filter = PredicateBuilder.New<zip_file_loop_pwdViewModel>(true);

            // The route id is matched against file_loop_seq, the key that update, patch and delete
            // also use.
            filter = filter.And(p => p.file_loop_seq == id);
            #endregion

            try
            {
                // Reading one record needs the same read permission as listing.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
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
                // A missing record is not treated as an error here: DidError stays false and only
                // the message changes.
                response.DidError = false;
                response.ErrorMessage = "";
                // Whether the record was found is judged from the repository's GetTotalRows, not
                // from checking Model for null.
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
                // Exceptions are turned into an error envelope. The repository is closed here
                // because DidError now blocks the final close.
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
        /// 含exception 檢查
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        [HttpPut]
        public async System.Threading.Tasks.Task<SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>> UpdateAsync(int id, SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel entity)
        {
            // A full update: the request body replaces the stored record whose key is given in the
            // route.
            string action = "UpdateAsync";
            //檢查權限
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any permission or data check, so denied
            // and failed requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overrides any key in the body. For example, PUT with id 7 and a body
            // holding file_loop_seq 3 updates record 7.
            entity.file_loop_seq = id;

            try
            {
                // Writes need the edit permission, which is separate from the read permission used
                // by the GET actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update only stages the change. SaveAsync commits it, receives a description
                // containing the id, and is where DidError gets set on failure.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as the caller sent it, with the route id
                    // applied. It is not read back from the store.
                    response.Model = entity;
                }
                else
                {
                    // This branch closes the repository itself, and the DidError set here stops
                    // the final block from closing it again.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception x)
            {
                // The error message includes the route id so the failed record can be identified
                // from the response.
                response.DidError = true;
                response.ErrorMessage = util.GetException(x);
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
        /// 更新部分欄位
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        [HttpPatch]
        public async System.Threading.Tasks.Task<SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>> PatchAsync(int id, Delta<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> entity)
        {
            // A partial update: only the properties present in the request change, and all others
            // keep their stored values.
            string action = "PatchAsync";
            //檢查權限
            loginUserName = GetLoginUserName();
            // The Delta wrapper is serialized for the log before anything else runs, including the
            // permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #region 各種條件的where
            LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> filter = PredicateBuilder.New<zip_file_loop_pwdViewModel>(true);

            // The same key filter is used twice: once to load the record before patching and once
            // to reload it after saving.
            filter = filter.And(p => p.file_loop_seq == id);
            #endregion
            SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel data = null;
            try
            {
                // Patching needs the edit permission, like the other write actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current record is loaded first because Delta can only apply changes onto an
                // existing object.
                data = await myRepository.SingleOrDefaultAsync(filter);
                if(data!=null)
                {
                    // Delta.Patch copies onto the loaded record only the properties that were set
                    // in the request body, then the whole record is staged and saved.
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // A missing record is recorded on the repository's own error fields, so the
                    // shared DidError branch below reports it. Unlike delete, patching a missing
                    // record is an error.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is reloaded after saving, so the response shows the stored state
                    // rather than the patched object in memory.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    // Handles both a failed save and the missing-record case set above. This
                    // branch closes the repository, and DidError blocks the final close.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            catch (Exception x)
            {
                // Exceptions from loading, patching or saving all end here with a generic failure
                // message.
                response.DidError = true;
                response.ErrorMessage = util.GetException(x);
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
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
        [HttpPost]
        public async System.Threading.Tasks.Task<SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel entity)
        {
            // Adds a new record from the request body, with the same permission, logging and
            // closing pattern as the other writes.
            string action = "InsertAsync";
            //檢查權限
            loginUserName = GetLoginUserName();
            // The raw body is logged at Info before the permission check, so rejected inserts are
            // recorded as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Inserting needs the edit permission.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body happens when the request has no body or one that cannot be bound. It
                // is reported as an error through the repository's fields instead of being passed
                // to InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description is built from entity.file_loop_seq as it stands after
                    // InsertAsync. Its value depends on what InsertAsync does to the entity.
                    await myRepository.SaveAsync($"新增{entity.file_loop_seq}");
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The same entity object that was inserted is returned as the response model.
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
            catch (Exception x)
            {
                // Exceptions from insert or save become an error envelope, and the repository is
                // closed here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(x);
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
        /// 刪除資料
        /// </summary>
        /// <param name="id"></param>
        [HttpDelete]
        public async System.Threading.Tasks.Task<SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>> DeleteAsync(int id)
        {
            // Removes the record whose key matches the route id. The record is loaded first so it
            // can be handed to the repository and returned.
            string action = "DeleteAsync";
            //檢查權限
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;
            #region 各種條件的where
            LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel> filter = PredicateBuilder.New<zip_file_loop_pwdViewModel>(true);

            filter = filter.And(p => p.file_loop_seq == id);
            #endregion
            try
            {
                // Deleting needs the edit permission.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The record is loaded before deleting because DeleteAsync takes the entity
                // itself, not its key.
                SBPBatchSettingData.ViewModel.zip_file_loop_pwdViewModel data = await myRepository.SingleOrDefaultAsync(filter);
                if(data!=null)
                {
                    await myRepository.DeleteAsync(data);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // Deleting a missing record counts as success: DidError stays false, Message
                    // is set, and Model comes back null. For example, deleting id 99 when it is
                    // absent returns DidError false with a no-data message.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the record as it was loaded before deletion,
                    // or null when nothing was found.
                    response.Model = data;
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
            catch (Exception x)
            {
                // Exceptions from loading, deleting or saving become an error envelope, and the
                // repository is closed here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(x);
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
        /// An attribute route, so the key appears in the URL path. The call is synchronous, and the
        /// returned Model is the SQL text produced by the repository.
        /// </summary>
        [HttpGet]
        [Route("api/ZipFileLoopPwd/get_insert_sql/{file_loop_seq}")]
        public SingleModelResponse<string> getInsertSQL(long file_loop_seq)
        {
            // The action has no try/catch, so an exception from get_insert_sql escapes to the Web
            // API pipeline instead of becoming an error envelope.
            string action = "getInsertSQL";
            //檢查權限
            loginUserName = GetLoginUserName();

            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Getting the SQL text only needs the read permission, the same one the GET actions
            // use.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository builds the SQL text for the given key and reports problems through
            // DidError, which is checked right after.
            response.Model = myRepository.get_insert_sql(file_loop_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // The repository is closed on the error branch, and DidError then keeps the final
                // block from closing it again.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // The success log at Warn includes the generated SQL text, because it sits in Model.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Mirrors the insert-SQL endpoint on its own attribute route, with the same read
        /// permission and no exception handling.
        /// </summary>
        [HttpGet]
        [Route("api/ZipFileLoopPwd/get_update_sql/{file_loop_seq}")]
        public SingleModelResponse<string> getUpdateSQL(long file_loop_seq)
        {
            // This name is passed to the repository and to the log entries, and it separates these
            // calls from the insert-SQL ones.
            string action = "getUpdateSQL";
            //檢查權限
            loginUserName = GetLoginUserName();

            myRepository = new SBPBatchSettingData.Repository.ZipFileLoopPwdRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Like the insert variant, this needs only the read permission.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository returns the update SQL text for the key and signals failure through
            // DidError rather than by throwing.
            response.Model = myRepository.get_update_sql(file_loop_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // The error path closes the repository here, and the success path closes it in the
                // final block, so each path closes it once.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // Success is logged at Warn with the full response, the generated SQL text included.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
