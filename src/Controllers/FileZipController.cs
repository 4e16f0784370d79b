/*
 * Exposes the file_zip records, keyed by zip_seq and src_exec_group, as a Web API with list,
 * single read, full update, partial update, insert and delete, plus two endpoints that return SQL
 * text from the repository. Each action follows one pattern. It reads the login user, builds a new
 * FileZipRepository over the context field, stamps the response with the controller and action
 * names, checks the permission, and calls the repository. It then copies the repository's
 * DidError, ErrorMessage and Message into the response and closes the repository. Failures come
 * back in the response body with DidError set, logged at Error level; successes are logged at Warn
 * level.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using System.Web.Http;
using SBPBatchSettingData;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using LandeTo.Responses;

namespace LandeTo.Controllers

{
    [Authorize]
    public class FileZipController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only ever points to the repository of the
        /// action currently running.
        /// </summary>
        private FileZipRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds, so all actions on the instance share one context.
        /// </summary>
        private SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and passed to the repository
        /// before any permission check runs.
        /// </summary>
        private string loginUserName;         //目前操作人員
        /// <summary>
        /// Passed to every repository constructor next to the action name.
        /// </summary>
        private string repository_name = "FileZip";
        /// <summary>
        /// Written into every response's Controller property and used as the controller label in
        /// every log call.
        /// </summary>
        private string Controller = "FileZip";

        /// <summary>
        /// Only the data context is created here; repositories are built per action because each
        /// one takes that action's name.
        /// </summary>
        public FileZipController()
        {
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        }

        /// <summary>
        /// 取得列表
        ///查詢 GetLists
        /// api/FileZip?zip_seq = 1 & keyword = test&pageSize=10&pageNumber=1 & order_type = false //
        /// </summary>
        /// <param name="zip_seq"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="order_type"></param>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>> GetListsAsync(int zip_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name goes into three places: the repository constructor, the response's
            // Action property and every log line this method writes.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Built before the try block so that both the permission branch and the catch block
            // can call Close on it.
            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // The permission check sits inside the try, so an exception thrown by Auth is turned
            // into a "查詢失敗" response instead of escaping.
            try
            {
                //權限檢查
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }

                // The paging values are echoed back exactly as received, including the default of
                // 0, before the query runs; how 0 is treated is up to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // The builder starts from an always-true expression, so each And call only narrows
                // it. With zip_seq 1 and keyword "ab", the filter becomes p.zip_seq == 1 &&
                // p.src_exec_group.Contains("ab").
                LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.file_zipViewModel> predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_zipViewModel>(true);
                predicate = predicate.And(p => p.zip_seq == zip_seq);

                // A null or empty keyword adds no second condition, so every row with the given
                // zip_seq matches.
                if (!string.IsNullOrEmpty(keyword))
                {
                    predicate = predicate.And(p => p.src_exec_group.Contains(keyword));
                }

                // order_type is passed to the repository unchanged; the method's default is true.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                // The repository reports failures through its DidError flag instead of throwing,
                // so the flag must be read after every call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }

                // TotalRows is the repository's row count, while PageRows counts the rows actually
                // in Model. If the repository reports 25 and the page holds 10, the message reads
                // "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message is chosen from the repository's count rather than from the page, so
                // a count of zero gives "查詢無資料" even if Model were non-empty.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // The repository is closed here, and because DidError is now true, the success
                // block below skips a second Close.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            // Only a successful run reaches this with DidError false, because the earlier error
            // branches returned or set the flag. The whole response, including Model, is
            // serialized into the log.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }
            return response;
        }
        /// <summary>
        /// 查詢一筆
        /// Get
        /// api/FileZip?zip_seq = 1 & src_exec_group = test
        /// </summary>
        /// <param name="zip_seq"></param>
        /// <param name="src_exec_group"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>> GetAsync(int zip_seq, string src_exec_group)
        {
            // Reads one record by its two-part key; both values must match exactly.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Built outside the try block from the route values. Unlike the list action,
            // src_exec_group is compared with equality, not Contains.
            LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.file_zipViewModel> predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_zipViewModel>(true);
            predicate = predicate.And(p => p.zip_seq == zip_seq);
            predicate = predicate.And(p => p.src_exec_group == src_exec_group);

            try
            {
                //權限檢查
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }
                // Model takes whatever the repository returns for the key, which may be null when
                // nothing matches.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }
                else
                {
                    // These values are set explicitly on success, so the response does not keep
                    // defaults from its constructor.
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The success message depends on the repository's row count after
                    // SingleOrDefaultAsync, not on whether Model is null.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("查詢成功");
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, including one from the permission check, gives a "查詢失敗" response
                // that carries the text built by GetException.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            return response;
        }

        /// <summary>
        /// 異動
        /// </summary>
        /// <param name="zip_seq"></param>
        /// <param name="src_exec_group"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>> UpdateAsync(int zip_seq, string src_exec_group, [FromBody]SBPBatchSettingData.ViewModel.file_zipViewModel entity)
        {
            // Replaces all fields of the record named by the URL key with the values in the
            // request body.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the repository exists and before
            // the permission check, so rejected requests are logged too.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key from the URL overwrites any key in the body, so the update always targets
            // the record named in the route, not one named in the payload.
            entity.zip_seq = zip_seq;
            entity.src_exec_group = src_exec_group;

            try
            {
                //權限檢查
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }

                // Update only stages the change; nothing is written until SaveAsync runs next.
                myRepository.Update(entity);

                // The text passed to SaveAsync is built from the key. For zip_seq 3 and
                // src_exec_group "A" it is "更新3-A".
                await myRepository.SaveAsync(string.Format("更新{0}-{1}", zip_seq, src_exec_group));

                // On success the repository's ErrorMessage and Message are copied as they are, and
                // Model echoes the entity as sent, not a fresh read from the database.
                if (!myRepository.DidError)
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
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // Unlike the other catch blocks, this message includes the key, for example
                // "更新3-A失敗".
                response.Message = string.Format("更新{0}-{1}失敗", zip_seq, src_exec_group);
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }


            return response;

        }

        /// <summary>
        /// 更新(部份欄位)
        /// Delta只更新部份欄位(https://msdn.microsoft.com/en-us/library/system.web.http.odatalib.delta(v=vs.113).aspx)
        /// Delta會自己判斷nullable or not(https://blogs.msdn.microsoft.com/alexj/2013/03/26/knowing-if-a-property-has-been-set-in-asp-net-web-api/)
        /// </summary>
        /// <param name="zip_seq"></param>
        /// <param name="src_exec_group"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>> PatchAsync(int zip_seq, string src_exec_group, [FromBody]System.Web.Http.OData.Delta<SBPBatchSettingData.ViewModel.file_zipViewModel> entity)
        {
            // Changes only the properties present in the request; Delta tracks which properties
            // the body set.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper itself is serialized here, not a plain view model.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same exact-match key filter is used twice: once to load the current record and
            // again to re-read it after saving.
            LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.file_zipViewModel> predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_zipViewModel>(true);
            predicate = predicate.And(p => p.zip_seq == zip_seq);
            predicate = predicate.And(p => p.src_exec_group == src_exec_group);

            // Declared before the try block, but it is only used inside it.
            SBPBatchSettingData.ViewModel.file_zipViewModel oldEntity = null;
            try
            {
                //權限檢查
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }
                // The stored record is loaded first, so that fields missing from the body keep
                // their current values.
                oldEntity = await myRepository.SingleOrDefaultAsync(predicate);

                if (oldEntity != null)
                {
                    // Patch copies only the properties set in the body onto the loaded record. The
                    // full record is then staged with Update and saved.
                    entity.Patch(oldEntity);
                    myRepository.Update(oldEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}", zip_seq, src_exec_group));
                }
                else
                {
                    // A missing record is marked on the repository's own error flag, so the shared
                    // branch below reports it like a save failure, with ErrorMessage "查無資料異常".
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }



                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is re-read after the save, so it reflects the stored values rather
                    // than the request body. This second query runs before Close.
                    response.Model = await myRepository.SingleOrDefaultAsync(predicate); ;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }


            return response;

        }



        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>> InsertAsync(SBPBatchSettingData.ViewModel.file_zipViewModel entity)
        {
            // Adds a new record from the request body; the key values come from the body, since
            // this action has no route parameters.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // A null body serializes as "null" in this log line, and the null case is handled
            // further down.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));

            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //權限檢查
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }
                // A null body, for example from content that cannot be bound, is reported through
                // the repository's error flag as "查無資料來源資料" instead of throwing.
                if (entity != null)
                {
                    // InsertAsync stages the new record, and SaveAsync then writes it with a label
                    // such as "新增3-A" built from the entity's own key.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}-{1}", entity.zip_seq, entity.src_exec_group));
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
                    // Model returns the same object that was passed in, after the repository has
                    // handled it.
                    response.Model = entity;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }


            return response;

        }


        /// <summary>
        /// 刪除
        /// </summary>
        /// <param name="zip_seq"></param>
        /// <param name="src_exec_group"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>> DeleteAsync(int zip_seq, string src_exec_group)
        {
            // Removes one record by its key; a record that is already gone counts as success.
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.file_zipViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key filter is built outside the try block, the same way as in GetAsync.
            LinqKit.ExpressionStarter<SBPBatchSettingData.ViewModel.file_zipViewModel> predicate = LinqKit.PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_zipViewModel>(true);
            predicate = predicate.And(p => p.zip_seq == zip_seq);
            predicate = predicate.And(p => p.src_exec_group == src_exec_group);

            
            try
            {
                //權限檢查
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                    return response;
                }

                // The record is loaded first because the repository's DeleteAsync takes an entity,
                // not a key.
                SBPBatchSettingData.ViewModel.file_zipViewModel entity = await myRepository.SingleOrDefaultAsync(predicate);

                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}", zip_seq, src_exec_group));
                }
                else
                {
                    // A missing record is not an error: DidError stays false, Message becomes
                    // "查無資料" and Model is null, so repeating a delete still gives a success
                    // response.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success Model holds the record as it was before deletion, or null when
                    // nothing matched.
                    response.Model = entity;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close(); //關閉資料庫連線, 釋放資源
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // Any exception thrown during lookup, delete or save ends up here, with the
                // generic message "刪除失敗".
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }

            return response;

        }

        /// <summary>
        /// insert_sql
        /// </summary>
        /// <param name="zip_seq">zip_seq</param>
        /// <param name="src_exec_group">src_exec_group</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileZip/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(int zip_seq, string src_exec_group)
        {
            // Returns the SQL text that the repository builds for the given key; Model is a
            // string, not a view model.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            //權限檢查
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
                return response;
            }
            // Model is set before the error check, so a failed call may still return whatever text
            // the repository produced.
            response.Model = await myRepository.Get_insert_sqlAsync(zip_seq,src_exec_group);
            
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
                return response;
            }
            else
            {
                // ErrorMessage is set to an empty string here, and Message comes from the
                // repository.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // At this point DidError is always false, because the error branch above has already
            // returned; the check only keeps the same shape as the other actions.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }
            return response;
        }

        /// <summary>
        /// update_sql
        /// </summary>
        /// <param name="zip_seq">zip_seq</param>
        /// <param name="src_exec_group">src_exec_group</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/FileZip/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(int zip_seq, string src_exec_group)
        {
            // Same flow as getInsertSQLAsync, but it asks the repository for update SQL for the
            // given key.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileZipRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            //權限檢查
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
                return response;
            }
            // Any exception thrown here propagates to the caller without the response envelope and
            // without closing the repository.
            response.Model = await myRepository.Get_update_sqlAsync(zip_seq, src_exec_group);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // The error branch above has already returned, so this block runs on every path that
            // reaches it.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close(); //關閉資料庫連線, 釋放資源
            }
            
            return response;
        }


   
    }
}
