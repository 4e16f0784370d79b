/*
 * Exposes HTTP endpoints that list, fetch, insert, update, patch and delete file path records
 * keyed by exec_file_seq plus file_path_type_key, and that return generated insert or update SQL
 * text for one record. Most actions follow the same sequence: read the login user name, build a
 * new FilePathRepository over the controller's single database context, check permission, call the
 * repository, copy its DidError, ErrorMessage and Message into a response envelope, log, and close
 * the repository. Failures normally come back inside the envelope with DidError set, not as
 * exceptions.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authentication is required for the whole class. The Auth.CanBatch and Auth.CanEditBatch
    /// checks inside each action add a second, per-operation gate that answers with a DidError
    /// envelope instead of rejecting the request.
    /// </summary>
    [Authorize]
    public class FilePathController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it refers to the repository of the action
        /// that is running. Most actions close it on their normal and error paths.
        /// </summary>
        private FilePathRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller builds,
        /// so all repositories of one controller object work over the same context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the repository
        /// constructor.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the repository. Controller below holds the same text but labels responses and
        /// log entries.
        /// </summary>
        private String repository_name = "FilePath";
        private String Controller = "FilePath";

        /// <summary>
        /// Only the context is built here. Repositories are created per action because each one
        /// needs that action's name and the current user.
        /// </summary>
        public FilePathController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        #region Select Methods


        /// <summary>
        /// 查詢
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
		[HttpGet]
        public async Task<ListModelResponse<file_pathViewModel>> GetListsAsync(Int64? exec_file_seq = null,string file_path_type_key="",string file_path_key="",string file_path="",int pageSize = 0, int pageNumber = 0) 
        {
            // Builds an optional filter from the query-string arguments and returns one page of
            // matching rows plus counts. The action name is set first because it goes to the
            // repository and is stamped on the response and on every log line.
            String action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                // Permission is checked before any query. On failure the repository is closed and
                // the envelope is returned with no Model.
                if (!(Auth.CanBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    // The whole serialized response is logged, so the error fields set just above
                    // appear in the entry.
                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed into the response as received. How zero is treated
                // is left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starts from an always-true predicate, so with no filter arguments every row
                // matches, and each supplied argument is ANDed on. For example, exec_file_seq=5
                // and file_path="tmp" yield p.exec_file_seq == 5 && p.file_path.Contains("tmp").
                var filter = PredicateBuilder.New<file_pathViewModel>(true);

                // A null exec_file_seq adds no condition on that column. Null or empty strings
                // skip the text filters below in the same way.
                if (exec_file_seq.HasValue)
                {
                    filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                }
                if (!string.IsNullOrEmpty(file_path_type_key))
                {
                    filter = filter.And(p => p.file_path_type_key == file_path_type_key);
                }
                if (!string.IsNullOrEmpty(file_path_key))
                {
                    filter = filter.And(p => p.file_path_key == file_path_key);
                }
                if (!string.IsNullOrEmpty(file_path))
                {
                    // Only file_path is matched as a substring; the two key arguments require
                    // exact equality.
                    filter = filter.And(p => p.file_path.Contains(file_path));
                }

                // The repository reports failure through its DidError flag rather than by
                // throwing, so the flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    this.WriteNLog(nlog_type.Error, Controller, action,
                         JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                else
                {
                    // TotalRows is the repository's reported total and PageRows the number of rows
                    // actually returned. With a total of 12 and a page of 10, the message reads
                    // "Total of records: 12,current of records:10".
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();

                    // A total of zero only switches to the no-data message. It is still a success,
                    // and DidError stays false.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error envelope. Because DidError is now true, the
                // closing block below is skipped, so the repository is closed here and only once.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            // Reached on success and after a handled exception. The DidError test keeps paths that
            // already closed the repository from closing it again. Successful calls are logged at
            // Warn level with the full response.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }

		/// <summary>
        /// 取得路徑清單
        /// </summary>
        /// <param name="id"></param>
        [HttpGet]
        public async Task<ListModelResponse<file_pathViewModel>> GetListsByIDAsync(long id)
        {
            // Returns the rows that QueryIncludeDefaultAsync yields for one id, with the same
            // permission check, counting, logging and close sequence as GetListsAsync.
            String action = "GetListsByIDAsync";
           
            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                if (!(Auth.CanBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Unlike the paged list, no PageSize or PageNumber is set on this response.
                response.Model = await myRepository.QueryIncludeDefaultAsync(id);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    this.WriteNLog(nlog_type.Error, Controller, action,
                         JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                else
                {
                    // PageRows counts what QueryIncludeDefaultAsync returned, while TotalRows is
                    // whatever total the repository reports.
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();

                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
            
        }



        /// <param name="func_key"></param>
        [HttpGet]
        [Route("api/FilePath/DefulatSelectPath")]
        public async Task<ListModelResponse<codeViewModel>> QueryByFunc_KeyAsync(string func_key)
        {
            // Returns codeViewModel rows for a func_key. Unlike the other actions, it sets no
            // Controller or Action on the response and writes no log entry on any path.
            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(
                drarovioDbContext,
                loginUserName,
                repository_name,
                "QueryByFunc_KeyAsync"
                );

            var response = new ListModelResponse<codeViewModel>();

            try
            {

                // On permission failure it returns straight away with only the three error fields
                // set.
                if (!(Auth.CanBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                   
                    return response;
                }

                response.Model = await myRepository.QueryByFunc_KeyAsync(func_key);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                   
                    return response;
                }
                else
                {
                    // Counting follows the list actions: the repository's total, then the number
                    // of rows in Model.
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();

                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions become an error envelope here without any logging.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }

            return response;
        }


        /// <summary>
        /// 取得預設路徑
        /// </summary>
        /// <param name="func_key"></param>
        [HttpGet]
        [Route("api/FilePath/DefaultPath")]
        public async Task<ListModelResponse<file_pathViewModel>> QueryDefulatPathAsync(string func_key)
        {
            // Returns the default path rows for a func_key through QueryDefaultPathAsync, with the
            // same check, count, log and close sequence as GetListsAsync.
            String action = "QueryDefulatPathAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                if (!(Auth.CanBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                response.Model = await myRepository.QueryDefaultPathAsync(func_key);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    this.WriteNLog(nlog_type.Error, Controller, action,
                         JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                else
                {
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();

                    // An empty result is still a success and only gets the no-data message.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取得單筆路徑
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="file_path_type_key"></param>
		[HttpGet]
        public async Task<SingleModelResponse<file_pathViewModel>> GetAsync(Int64 exec_file_seq,string file_path_type_key) 
        {
            // Looks up one record by its two-part key.
            String action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;

             // The key filter only captures the two arguments and is evaluated later by
             // SingleOrDefaultAsync, so it is built before the try block.
             System.Linq.Expressions.Expression<Func<file_pathViewModel,bool>> filter;
			 filter = p => p.exec_file_seq==exec_file_seq && p.file_path_type_key==file_path_type_key ;
			
            
            try
            {

                if (!(Auth.CanBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A key that matches nothing leaves Model null. The outcome message below depends
                // on the repository's row count, not on whether Model is null.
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
                else
                {
                    // The error fields are reset explicitly, so a success envelope carries
                    // DidError false and an empty ErrorMessage.
                    response.DidError = false;
                    response.ErrorMessage = "";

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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

             return response;
        }
        #endregion

        #region Write Methods


        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="file_path_type_key"></param>
        /// <param name="entity"></param>
		[HttpPut]
        public async Task<SingleModelResponse<file_pathViewModel>> UpdateAsync(Int64 exec_file_seq,string file_path_type_key,file_pathViewModel entity) 
        {
            // Replaces one record with the request body. The body is logged at Info level before
            // the permission check, so rejected requests also leave a record of what was sent.
            String action = "UpdateAsync";
            loginUserName = GetLoginUserName();

           
           
            this.WriteNLog(nlog_type.Info, Controller, action,
                JsonConvert.SerializeObject(entity));

            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;
			
			// The route keys overwrite whatever keys the body carried, so the record updated is
			// the one named in the URL. For example, a body with exec_file_seq 9 sent with
			// exec_file_seq=5 updates record 5.
			entity.exec_file_seq=exec_file_seq;
			entity.file_path_type_key=file_path_type_key;

            try
            {
                // Writes require CanEditBatch, a separate permission from the CanBatch check used
                // by the read actions.
                if (!(Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                // Update only stages the change; nothing is written until SaveAsync, whose text
                // labels the operation with both keys.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}-{1}", exec_file_seq, file_path_type_key));
                
                if (!(myRepository.DidError))
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity rather than a reread of the stored
                    // row.
                    response.Model = entity;
              
                }
                else
                {
                    // A repository failure leaves Model null. The repository is closed here
                    // because the closing block below is skipped when DidError is true.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}-{1}失敗", exec_file_seq, file_path_type_key);

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }


		/// <summary>
        /// 更新
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="file_path_type_key"></param>
        /// <param name="entity"></param>
		[HttpPatch]
        public async Task<SingleModelResponse<file_pathViewModel>> PatchAsync(Int64 exec_file_seq,string file_path_type_key,Delta<file_pathViewModel> entity) 
        {
            // Applies only the properties present in the Delta to the stored record, then returns
            // the record as queried again after saving.
            String action = "PatchAsync";
            loginUserName = GetLoginUserName();
           
           
            this.WriteNLog(nlog_type.Info, Controller, action,
                JsonConvert.SerializeObject(entity));

            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;
			
			System.Linq.Expressions.Expression<Func<file_pathViewModel,bool>> filter;
			filter = p => p.exec_file_seq==exec_file_seq && p.file_path_type_key==file_path_type_key ;
			
            // Holds the stored record and stays null when the key matches nothing.
            file_pathViewModel iEntity = null;
            
            try
            {
                if (!(Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                // The current row is loaded first so that Delta.Patch can copy only the changed
                // properties onto it. Properties the client did not send keep their stored values.
                iEntity = await myRepository.SingleOrDefaultAsync(filter);		
				
		        if (iEntity != null) {
		            entity.Patch(iEntity);
					myRepository.Update(iEntity);
					await myRepository.SaveAsync(string.Format("更新{0}-{1}", exec_file_seq, file_path_type_key));
		        }
		        else {
		            // A missing record is reported through the repository's own error fields, so
		            // it goes through the same DidError branch below as a save failure.
		            myRepository.DidError = true;
		            myRepository.ErrorMessage = "查無資料異常";
		        }
				
				
                if (!(myRepository.DidError))
                {   
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is queried again after saving, and that result becomes the
                    // response Model.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter); ;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // Here Model stays null, even if the exception came after the save.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
		[HttpPost]
        public async Task<SingleModelResponse<file_pathViewModel>> InsertAsync(file_pathViewModel entity) 
        {
            // Adds the body as a new record and echoes it back. The save label uses only
            // entity.exec_file_seq, for example "新增5".
            String action = "InsertAsync";
			loginUserName = GetLoginUserName();
            
 
            this.WriteNLog(nlog_type.Info, Controller, action,
                JsonConvert.SerializeObject(entity));
           
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
            try
            {
                if (!(Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A null body is reported as an error through the repository's fields and is never
                // passed to InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                // A save failure and a null body both land in the else branch and return an
                // envelope with no Model.
                if (!(myRepository.DidError))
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

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }



        /// <summary>
        /// 刪除
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="file_path_type_key"></param>
		[HttpDelete]
        public async Task<SingleModelResponse<file_pathViewModel>> DeleteAsync(Int64 exec_file_seq,string file_path_type_key) 
        {
            // Deletes one record by its two-part key. The record is loaded first because the
            // repository's DeleteAsync takes the entity itself.
            String action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_pathViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
			System.Linq.Expressions.Expression<Func<file_pathViewModel,bool>> filter;
			filter = p => p.exec_file_seq==exec_file_seq && p.file_path_type_key==file_path_type_key ;
			
            
            try
            {

                // Like the other writes, deletion needs CanEditBatch, and a refusal is logged and
                // closes the repository before anything is loaded.
                if (!(Auth.CanEditBatch()))
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                file_pathViewModel entity = await myRepository.SingleOrDefaultAsync(filter);

                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}", exec_file_seq, file_path_type_key));
                }
                else
                {
                    // A missing record is not an error. DidError stays false and the message says
                    // no data, so the caller gets a success envelope with a null Model, and
                    // deleting the same key twice succeeds both times.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!(myRepository.DidError))
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the deleted record as it was loaded.
                    response.Model = entity;
             
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    this.WriteNLog(nlog_type.Error, Controller, action,
                        JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Here the key values are not part of the message, unlike the update failure text.
                response.Message = string.Format("刪除失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }
        #endregion

        #region Action Methods

        /// <summary>
        /// 取得產生insert sql
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="file_path_type_key"></param>
        [HttpGet]
        [Route("api/FilePath/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(Int64 exec_file_seq, string file_path_type_key)
        {

            // Returns, as a string, the insert SQL the repository generates for one record. No try
            // block surrounds this body, so an exception from the repository reaches the Web API
            // pipeline instead of becoming an error envelope.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            if (!(Auth.CanBatch()))
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                this.WriteNLog(nlog_type.Error, Controller, action,
                    JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // The generated SQL text goes in Model, and the message comes from the repository.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, file_path_type_key);
           

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;

            }

            // DidError is false whenever this point is reached, because the error branch returns,
            // so this block logs and closes on every path that gets here.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取得產生update sql
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="file_path_type_key"></param>
        [HttpGet]
        [Route("api/FilePath/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(Int64 exec_file_seq, string file_path_type_key)
        {

            // Same flow as getInsertSQLAsync, but it asks the repository for update SQL. It
            // likewise has no try block, so exceptions are not converted into an envelope.
            String action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FilePathRepository(drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            if (!(Auth.CanBatch()))
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            // The repository's DidError flag, not the returned string, decides whether the call
            // counts as a failure.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, file_path_type_key);


            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;

            }


            // As in the insert variant, DidError is always false here, so this block is the single
            // place where the success path logs and closes.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }

            return response;
        }


        #endregion


    }
}
