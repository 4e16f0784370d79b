/*
 * Exposes a Web API controller for reading and maintaining file_import_after records. Each record
 * is keyed by import_sql_seq and grouped by exec_file_seq, schemaname, tablename, db_conn_id and
 * parameter_column_group. Every action follows the same steps: read the login name, build a fresh
 * FileImportAfterRepository on the controller's shared CommSBPEntities context, check the batch
 * permission, call the repository, and copy its DidError, ErrorMessage and Message into a
 * ListModelResponse or SingleModelResponse. Failures are logged at Error level and successes at
 * Warn level, with the serialized response as the log text. Read actions require Auth.CanBatch,
 * while update, patch, insert and delete require Auth.CanEditBatch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Web.Http.OData;
using SBPBatchSettingData.Repository;
using LandeTo;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using LinqKit;
using SBPBatchSettingData.Models;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller before it runs. The Auth.CanBatch or
    /// Auth.CanEditBatch check inside each action is a second, narrower gate on top of that.
    /// </summary>
    [Authorize]
    public class FileImportAfterController : BaseApiController
    {
        /// <summary>
        /// Each action replaces this field with a new repository bound to that action's name. An
        /// action therefore works only with the repository it created itself.
        /// </summary>
        private FileImportAfterRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds. Entities loaded in one call stay tracked by the same context for later calls.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action before the repository is
        /// built. This lets the repository receive the current user.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository as its name. The Controller field below is the same text and
        /// is used as the controller name in responses and log entries.
        /// </summary>
        private string repository_name = "FileImportAfter";
        private string Controller = "FileImportAfter";
        public FileImportAfterController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of records for a single
        /// exec_file_seq/schemaname/tablename/db_conn_id/parameter_column_group group. An optional
        /// keyword narrows the result further. The pageSize, pageNumber and order_type arguments go
        /// straight to QueryAsync and are echoed back in the response.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_import_afterViewModel>> GetListsAsync(long exec_file_seq,string schemaname, string tablename, string db_conn_id, string parameter_column_group, string keyword = "",
      int pageSize = 0, int pageNumber = 0,bool order_type=false)
        {
            // The action name goes to the repository, the response and every log entry for this
            // call.
            string action = "GetListsAsync";
            this.loginUserName = this.GetLoginUserName();
            //建Repository
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);

            // The response is created before the try block so that the catch block can fill it in
            // and return it.
            ListModelResponse<file_import_afterViewModel> response = new ListModelResponse<file_import_afterViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {

                // Read-only batch permission is enough here. On refusal the repository is closed
                // and the response comes back with no Model.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters begin as "match everything". A starter only keeps that default
                // until its first And or Or condition is added.
                ExpressionStarter<file_import_afterViewModel> filter = PredicateBuilder.New<file_import_afterViewModel>(true);//true代表全撈 false代表不撈
                // The keyword conditions are built here as a separate OR group so they can be
                // joined to the main filter as a single AND term.
                ExpressionStarter<file_import_afterViewModel> kw = PredicateBuilder.New<file_import_afterViewModel>(true);

                // All five equality conditions must hold. A null or empty schemaname, for example,
                // only matches rows whose schemaname is equal to that same value.
                filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                filter = filter.And(p => p.schemaname == schemaname);
                filter = filter.And(p => p.tablename == tablename);
                filter = filter.And(p => p.db_conn_id == db_conn_id);
                filter = filter.And(p => p.parameter_column_group == parameter_column_group);
                // An empty or null keyword adds no text condition, so the whole group is returned.
                if (!string.IsNullOrEmpty(keyword))
                {
                    // A row passes if the keyword occurs in program_no, program_desc or
                    // sql_statement. For keyword "abc", a row with program_desc "load abc" passes
                    // even if the other two columns do not contain it.
                    kw = kw.Or(p => p.program_no.Contains(keyword));
                    kw = kw.Or(p => p.program_desc.Contains(keyword));
                    kw = kw.Or(p => p.sql_statement.Contains(keyword));
                    // kw is only joined to the filter after it has received conditions. Otherwise
                    // it would still be its "match everything" starter.
                    filter = filter.And(kw);
                }

                // QueryAsync applies the filter, paging and ordering. It reports failures through
                // DidError rather than by throwing.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                // A repository error stops the action here. The action closes the repository, logs
                // the response and returns it with whatever Model the query produced.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's own count, while PageRows counts only the
                // rows in the returned page. With 25 matching rows and 10 on this page, the
                // message reads "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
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
                // An exception anywhere in the try block ends up here. The message is taken from
                // util.GetException, and the repository is closed. DidError is now true, so the
                // final block below does not close it a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            // Only the success path reaches this block with DidError false. Earlier exits have
            // already closed the repository, so each path closes it once.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Looks up one record by import_sql_seq. A missing record is not an error: Model stays
        /// null and only the message changes.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_import_afterViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            this.loginUserName = this.GetLoginUserName();
            //建Repository
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_import_afterViewModel> response = new SingleModelResponse<file_import_afterViewModel>();

            response.Controller = Controller;
            response.Action = action;
            // The filter is built outside the try block. It only compares import_sql_seq with the
            // route id.
            ExpressionStarter<file_import_afterViewModel> filter = PredicateBuilder.New<file_import_afterViewModel>(true);
            filter = filter.And(p => p.import_sql_seq == id);
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync returns null when no row matches the filter.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                // A success clears any error text from the response before the message is chosen.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's row count, not on whether Model is null.
                // For id 7 with a row found, it reads "查詢7成功".
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Replaces a whole record with the body. The route id is written into
        /// entity.import_sql_seq before the try block, so the key in the URL overrides any key in
        /// the body. The body must not be null at that point. Model returns the entity as sent, not
        /// a copy reloaded from the database.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_import_afterViewModel>> UpdateAsync(long id, file_import_afterViewModel entity)
        {
            string action = "UpdateAsync";
            this.loginUserName = this.GetLoginUserName();
            // The request body is logged at Info level before any permission check. This means
            // refused calls are still recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            //建Repository
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_import_afterViewModel> response = new SingleModelResponse<file_import_afterViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //如果entity沒有PK 這要在這裡給KEY
            entity.import_sql_seq = id;
            try
            {
                // Changing data needs the edit permission, not just the read permission used by
                // the GET actions.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                // Update only marks the entity as changed. Nothing reaches the database until
                // SaveAsync runs on the next line.
                myRepository.Update(entity);
                // The text passed to SaveAsync, for example "更新7" for id 7, becomes part of the
                // repository's Message. SaveAsync reports problems through DidError, which is
                // checked next.
                await myRepository.SaveAsync(string.Format("更新{0}", id));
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
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Changes only the fields present in the Delta body. The stored record is loaded, the
        /// changed properties are copied onto it, it is saved, and then it is read again for the
        /// response.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_import_afterViewModel>> PatchAsync(long id, Delta<file_import_afterViewModel> entity)
        {
            string action = "PatchAsync";
            this.loginUserName = this.GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);//建Repository

            SingleModelResponse<file_import_afterViewModel> response = new SingleModelResponse<file_import_afterViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The same filter is used twice: once to load the row before patching and once to
            // reload it after saving.
            ExpressionStarter<file_import_afterViewModel> filter = PredicateBuilder.New<file_import_afterViewModel>(true);
            filter = filter.And(p => p.import_sql_seq == id);
            // Declared outside the try block so that it keeps whatever the load returned.
            file_import_afterViewModel db_entity = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                //先查出該筆資料出來
                db_entity = await myRepository.SingleOrDefaultAsync(filter);
                // If no row has this id, nothing is saved. The repository is flagged with an error
                // so that the shared error branch below produces the response.
                if (db_entity != null)
                {
                    //比較舊資料,把有更動到的欄位UPDATE進去. 
                    entity.Patch(db_entity);
                    // Delta.Patch has already copied onto db_entity only the properties that were
                    // set in the request. For a body of {"program_desc":"x"}, only program_desc
                    // changes, and every other stored value is saved unchanged.
                    myRepository.Update(db_entity);
                    //呼叫存檔
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // Setting the repository's own error flag sends the "not found" case through
                    // the same error handling as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reloading after the save returns the stored state instead of the patch
                    // object. Any values the database itself changed are therefore included.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Adds a new record from the body and returns that same object as Model. Any values the
        /// repository sets during the insert are visible through it.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_import_afterViewModel>> InsertAsync(file_import_afterViewModel entity)
        {
            string action = "InsertAsync";
            this.loginUserName = this.GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);//建Repository
            SingleModelResponse<file_import_afterViewModel> response = new SingleModelResponse<file_import_afterViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Creating records needs the edit permission.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
                // A null body is treated as an error: the repository flag is set and the response
                // goes through the error branch. No exception is involved.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);//呼叫repository的Insertcommand
                    // The save message is built from entity.import_sql_seq after InsertAsync has
                    // run. It therefore shows whatever key the entity holds at that point.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.import_sql_seq));//執行存檔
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
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Deletes a record by import_sql_seq. A missing record counts as success with the message
        /// "查無資料" and a null Model. When a record is found, Model holds the deleted entity as it
        /// was loaded.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_import_afterViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);//建Repository

            SingleModelResponse<file_import_afterViewModel> response = new SingleModelResponse<file_import_afterViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter matches at most the one row whose import_sql_seq equals the route id.
            ExpressionStarter<file_import_afterViewModel> filter = PredicateBuilder.New<file_import_afterViewModel>(true); //建立Filter條件
            filter = filter.And(p => p.import_sql_seq == id);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    // This refusal returns without writing a log entry and without calling Close.
                    return response;
                }
                //先找出關係條件的所有紀錄
                file_import_afterViewModel entity = await myRepository.SingleOrDefaultAsync(filter);
                // Only an existing row is deleted and saved. Calling twice with the same id
                // deletes on the first call and reports "查無資料" on the second.
                if (entity != null)
                {

                    await myRepository.DeleteAsync(entity);//刪除該筆資料
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));//存檔
                }
                else
                {
                    // Not finding the row is deliberately marked as no error, so the caller
                    // receives DidError false.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The entity was loaded before the delete, so it can still be returned after
                    // the row is gone.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    this.myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }


        //取得新增SQL
        [HttpGet]
        [Route("api/FileImportAfter/get_insert_sql/{import_sql_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long import_sql_seq)
        {
            // Returns, as a string, the insert SQL that the repository builds for one record.
            // Unlike the CRUD actions, this method has no try/catch, so an exception from the
            // repository leaves the method unhandled here.
            string action = "getInsertSQLAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);//建Repository   
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Generating SQL text only reads data, so the read permission is enough.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }
            // What Get_insert_sqlAsync returns goes into Model even when the repository then
            // reports an error.
            response.Model = await myRepository.Get_insert_sqlAsync(import_sql_seq);
            // On an error the repository is closed here. DidError is now true, so the success
            // block below skips its own Close.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Mirrors getInsertSQLAsync, but asks the repository for the update SQL of the record. It
        /// has the same permission check, error handling and logging.
        /// </summary>
        [HttpGet]
        [Route("api/FileImportAfter/get_update_sql/{import_sql_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long import_sql_seq)
        {
            string action = "getUpdateSQLAsync";
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, action);//建Repository   
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
                return response;
            }
            // The route value import_sql_seq is passed directly to the repository. No filter is
            // built in this action.
            response.Model = await myRepository.Get_update_sqlAsync(import_sql_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                this.myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Returns the long value that Get_max_exec_seq computes for one
        /// exec_file_seq/schemaname/tablename/db_conn_id/parameter_column_group group. Unlike the
        /// other actions, it sets no Controller or Action on the response and writes nothing to the
        /// log.
        /// </summary>
        [HttpGet]
        [Route("api/FileImportAfter/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(long exec_file_seq,string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            this.loginUserName = this.GetLoginUserName();
            // The action name is passed as a literal because this method has no local action
            // variable.
            this.myRepository = new FileImportAfterRepository(drarovioDbContext, loginUserName, repository_name, "get_max_exec_seq");//建Repository   
            SingleModelResponse<long> response = new SingleModelResponse<long>();
            // Reading the value requires only the read permission. On refusal Model keeps the
            // default value 0 for long.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            // All five group keys are passed in the same order in which they are declared.
            response.Model = await myRepository.Get_max_exec_seq(exec_file_seq,schemaname, tablename, db_conn_id, parameter_column_group);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message carry the repository's error text, so
                // callers that display only Message still see the cause.
                response.Message = myRepository.ErrorMessage;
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
