/*
 * Serves Web API endpoints that list, read, update, patch, insert and delete file-export header
 * records keyed by six fields (exec_file_seq, schemaname, tablename, db_conn_id,
 * parameter_column_group, src_export_type_key), and two endpoints that return insert or update SQL
 * text built by the repository. Every action follows the same path: it reads the login name,
 * creates a fresh FileExportedHeaderRepository over the controller's context, checks permission,
 * calls the repository, copies the repository's DidError, ErrorMessage and Message into a response
 * envelope, logs that envelope as JSON and closes the repository. Read actions require
 * Auth.CanBatch and write actions require Auth.CanEditBatch. Lookups are LinqKit predicates over
 * the view model that start as true and are narrowed with And.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.Routing;
using Newtonsoft.Json;
using System.Threading.Tasks;
using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;

using LinqKit;

using System.Linq.Expressions;

namespace LandeTo.Controllers
{
	/// <summary>
	/// Unauthenticated callers are rejected before any action runs; the per-action Auth checks add
	/// the batch read and edit permissions on top.
	/// </summary>
	[Authorize]
	public class FileExportedHeaderController : BaseApiController
	{	
		/// <summary>
		/// Replaced at the start of every action, so each call works with its own repository built
		/// for that action's name and the current user.
		/// </summary>
		private FileExportedHeaderRepository myRepository;
		/// <summary>
		/// Created once in the constructor and handed to every repository this controller creates.
		/// </summary>
		private CommSBPEntities sbpDbContext;
		
		/// <summary>
		/// Set from GetLoginUserName at the start of each action and passed to the repository.
		/// </summary>
		private string loginUserName;
		/// <summary>
		/// Passed to each repository; Controller below is used for the response envelope and the
		/// log entries.
		/// </summary>
		private string repository_name = "FileExportedHeader";
		private string Controller ="FileExportedHeader";
		
        public FileExportedHeaderController()
        {
			sbpDbContext = new CommSBPEntities();
        }
		
        
        /// <summary>
        /// Only exec_file_seq and schemaname must match exactly; tablename, head_body,
        /// head_filename and src_export_type_key match as substrings, so tablename="ORD" also
        /// returns rows for "ORDERS". Parameters left null or empty add no condition.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_exported_headerViewModel>> GetListsAsync(long? exec_file_seq = null,string schemaname = "",string tablename = "",string head_body = "",string head_filename = "",string src_export_type_key = "",int pageSize = 0,int pageNumber = 0)
        {
			string action = "GetListsAsync";
			loginUserName = GetLoginUserName();
			// The repository must exist before the permission check, because the permission-denied
			// branch calls Close on it.
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
            ListModelResponse<file_exported_headerViewModel> response = new ListModelResponse<file_exported_headerViewModel>();
            response.Controller = Controller;
            response.Action = action;
			//PredicateBuilder Tranfers lamda to System.Linq.Expression
			try
			{//權限檢查
				// Listing only needs read permission; on refusal the response carries the
				// permission-denied message and no Model.
				if(!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format("執行失敗");
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				// The paging values are echoed back unchanged, and the repository decides what a
				// page size or page number of 0 returns.
				response.PageSize = pageSize;
				response.PageNumber = pageNumber;
			
				// Starting from true means that with no filter arguments every row matches; each
				// And below narrows the set further.
				var filter = PredicateBuilder.New<file_exported_headerViewModel>(true);
			
				
				if (exec_file_seq.HasValue)
				{
					filter = filter.And(p =>  p.exec_file_seq == exec_file_seq);	
				}
			
				if (!string.IsNullOrEmpty(schemaname))
				{
					filter = filter.And(p =>  p.schemaname == schemaname);	
				}
			
				if (!string.IsNullOrEmpty(tablename))
				{
					filter = filter.And(p =>  p.tablename.Contains(tablename));	
				}
			
				if (!string.IsNullOrEmpty(head_body))
				{
					filter = filter.And(p =>  p.head_body.Contains(head_body));	
				}
			
				if (!string.IsNullOrEmpty(head_filename))
				{
					filter = filter.And(p =>  p.head_filename.Contains(head_filename));	
				}
			
				if (!string.IsNullOrEmpty(src_export_type_key))
				{
					filter = filter.And(p =>  p.src_export_type_key.Contains(src_export_type_key));	
				}
			
				// The repository records failures in its own DidError/ErrorMessage/Message rather
				// than throwing, so those fields are checked right after the call.
				response.Model = await myRepository.QueryAsync(pageSize,pageNumber,filter);
				
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				// TotalRows is the repository's count for the whole filter, while PageRows counts
				// only the rows returned for this page; with 57 matches and pageSize 20, page 3
				// gives 57 and 17.
				response.TotalRows = myRepository.GetTotalRows();
				response.PageRows = response.Model.Count();
				
				// The success text is chosen from the total row count, so an empty result is still
				// a successful response, just with the no-data message.
				if(myRepository.GetTotalRows()>0	)
				{
					response.Message = string.Format("Total of records: {0},current of records:{1}",response.TotalRows,response.PageRows);
				}
				else
				{
					response.Message = string.Format("查詢無資料");
				}
			}
			catch (Exception ex)
			{
				// Any exception becomes an error response rather than an HTTP failure;
				// ex.GetException supplies the error text.
				response.DidError = true;
				response.ErrorMessage = ex.GetException();
				response.Message = string.Format("查詢失敗");
			
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				
			}
			
			// Success is logged at Warn level and the repository is closed here; each error path
			// has already logged and closed, so Close runs once on every path.
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
        }
        
        /// <summary>
        /// All six key parts are required and compared for exact equality, so this returns at most
        /// the one record they identify.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_exported_headerViewModel>> GetAsync(long exec_file_seq,string schemaname,string tablename,string db_conn_id,string parameter_column_group,string src_export_type_key)
        {
			string action = "GetAsync";
			loginUserName = GetLoginUserName();
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
            SingleModelResponse<file_exported_headerViewModel> response = new SingleModelResponse<file_exported_headerViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
			// The predicate is built before the try block; only the permission check and the
			// repository call are guarded.
			var filter = PredicateBuilder.New<file_exported_headerViewModel>(true);
			
			filter = filter.And(p =>  p.exec_file_seq == exec_file_seq);	
			
			filter = filter.And(p =>  p.schemaname == schemaname);	
			
			filter = filter.And(p =>  p.tablename == tablename);	
			
			filter = filter.And(p =>  p.db_conn_id == db_conn_id);	
			
			filter = filter.And(p =>  p.parameter_column_group == parameter_column_group);	
			
			filter = filter.And(p =>  p.src_export_type_key == src_export_type_key);	
			
			try
			{//權限檢查
				if(!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format("執行失敗");
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			
				// SingleOrDefaultAsync yields null when no row matches, and in that case the
				// response carries a null Model.
				response.Model = await myRepository.SingleOrDefaultAsync(filter);
				
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				// The error fields are reset explicitly so that a successful lookup never carries
				// leftover error text.
				response.DidError = false;
				response.ErrorMessage = "";
				
				// The choice between success and no-data relies on the row count the repository
				// holds after the lookup above.
				if(myRepository.GetTotalRows()>0	)
				{
					response.Message = string.Format("查詢成功");
				}
				else
				{
					response.Message = string.Format("查詢無資料");
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = ex.GetException();
				response.Message = string.Format("查詢失敗");
			
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				
			}
			
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
        }
        
        /// <summary>
        /// The key comes from the request parameters, and the body supplies the remaining column
        /// values.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_exported_headerViewModel>> UpdateAsync(long exec_file_seq,string schemaname,string tablename,string db_conn_id,string parameter_column_group,string src_export_type_key ,file_exported_headerViewModel entity)
        {
			string action = "UpdateAsync";
			loginUserName = GetLoginUserName();
			// The incoming body is logged at Info level before the permission check, so refused
			// requests are also recorded.
			WriteNLog(nlog_type.Info,Controller,action,JsonConvert.SerializeObject(entity));
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
            SingleModelResponse<file_exported_headerViewModel> response = new SingleModelResponse<file_exported_headerViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
			// The six key fields are overwritten with the request parameters so the update targets
			// the addressed row whatever key values the body contained.
			entity.exec_file_seq = exec_file_seq;
			
			entity.schemaname = schemaname;
			
			entity.tablename = tablename;
			
			entity.db_conn_id = db_conn_id;
			
			entity.parameter_column_group = parameter_column_group;
			
			entity.src_export_type_key = src_export_type_key;
			
			try
			{//權限檢查
				// Every write action (update, patch, insert, delete) requires edit permission
				// rather than the read permission used by the queries.
				if(!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format("執行失敗");
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			
				// Update only stages the change; nothing is written until SaveAsync, which also
				// takes a description of the operation.
				myRepository.Update(entity);
				
				// The description joins the key as "更新" followed by
				// seq-schema.table-conn-group-type, for example "更新5-dbo.ORDERS-c1-g1-k1".
				await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key));
				
				if (!myRepository.DidError)
				{
					response.DidError = false;
					// On success the repository's own ErrorMessage and Message are passed through,
					// and the entity is echoed back as it was saved.
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = ex.GetException();
				response.Message = string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}失敗",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key);
			
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				
			}
				
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
        }
		
        /// <summary>
        /// Delta carries only the properties the client sent, so a patch changes just those columns
        /// on the stored record.
        /// </summary>
        [HttpPatch]
        
		public  async Task<SingleModelResponse<file_exported_headerViewModel>> PatchAsync(long exec_file_seq,string schemaname,string tablename,string db_conn_id,string parameter_column_group,string src_export_type_key , Delta<file_exported_headerViewModel> entity)
        {
			string action = "PatchAsync";
			loginUserName = GetLoginUserName();
			WriteNLog(nlog_type.Info,Controller,action,JsonConvert.SerializeObject(entity));
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
            SingleModelResponse<file_exported_headerViewModel> response = new SingleModelResponse<file_exported_headerViewModel>();
            response.Controller = Controller;
            response.Action = action;

			// The same six-part exact-match key as GetAsync, used once to load the record and
			// again to reload it after saving.
			var filter = PredicateBuilder.New<file_exported_headerViewModel>(true);
			
			filter = filter.And(p =>  p.exec_file_seq == exec_file_seq);	
			
			filter = filter.And(p =>  p.schemaname == schemaname);	
			
			filter = filter.And(p =>  p.tablename == tablename);	
			
			filter = filter.And(p =>  p.db_conn_id == db_conn_id);	
			
			filter = filter.And(p =>  p.parameter_column_group == parameter_column_group);	
			
			filter = filter.And(p =>  p.src_export_type_key == src_export_type_key);	
			
			file_exported_headerViewModel item = null;
			try
			{//權限檢查
				if(!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format("執行失敗");
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			
				// The stored record is loaded first so that properties absent from the Delta keep
				// their current values.
				item = await myRepository.SingleOrDefaultAsync(filter);
				
				if (item != null)
				{
					
					// Patch copies only the changed properties onto the loaded item, which is then
					// staged for update and saved.
					entity.Patch(item);
					myRepository.Update(item);
					await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key));
				}
				else
				{
					// A missing record is turned into a repository error so the shared error
					// branch below reports it with the not-found message.
					myRepository.DidError = true;
					myRepository.ErrorMessage = "查無資料異常";
				}
				
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = "";
					response.Message = myRepository.Message;
					// The record is read back after saving so the response shows the stored state,
					// not just the patch that was sent.
					response.Model = await myRepository.SingleOrDefaultAsync(filter);
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = ex.GetException();
				response.Message = string.Format("更新失敗");
			
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				
			}
				
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
        }
		
        /// <summary>
        /// The body supplies the whole record, key fields included, and none of them are
        /// overwritten here.
        /// </summary>
        [HttpPost]
		public  async Task<SingleModelResponse<file_exported_headerViewModel>> InsertAsync(file_exported_headerViewModel entity)
        {
			string action = "InsertAsync";
			loginUserName = GetLoginUserName();
			WriteNLog(nlog_type.Info,Controller,action,JsonConvert.SerializeObject(entity));
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
            SingleModelResponse<file_exported_headerViewModel> response = new SingleModelResponse<file_exported_headerViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
			try
			{//權限檢查
				if(!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format("執行失敗");
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			
				// A null body is not sent to the repository; the else branch flags it as an error
				// and nothing is saved.
				if (entity != null)
				{
					await myRepository.InsertAsync(entity);
					// The save description uses only exec_file_seq, prefixed with "新增".
					await myRepository.SaveAsync(string.Format("新增{0}",entity.exec_file_seq));
				}	
				else
				{
					// Setting the repository's flag lets the single DidError check below handle
					// both a null body and a failed save.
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
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = ex.GetException();
				response.Message = string.Format("新增失敗");
			
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				
			}
				
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
        }

        /// <summary>
        /// Deleting a key that does not exist is reported as success with a no-data message, not as
        /// an error.
        /// </summary>
        [HttpDelete]
        
		public async Task<SingleModelResponse<file_exported_headerViewModel>> DeleteAsync(long exec_file_seq,string schemaname,string tablename,string db_conn_id,string parameter_column_group,string src_export_type_key)
        {
			string action = "DeleteAsync";
			loginUserName = GetLoginUserName();
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
            SingleModelResponse<file_exported_headerViewModel> response = new SingleModelResponse<file_exported_headerViewModel>();
            response.Controller = Controller;
            response.Action = action;
            
			var filter = PredicateBuilder.New<file_exported_headerViewModel>(true);
			
			filter = filter.And(p =>  p.exec_file_seq == exec_file_seq);	
			
			filter = filter.And(p =>  p.schemaname == schemaname);	
			
			filter = filter.And(p =>  p.tablename == tablename);	
			
			filter = filter.And(p =>  p.db_conn_id == db_conn_id);	
			
			filter = filter.And(p =>  p.parameter_column_group == parameter_column_group);	
			
			filter = filter.And(p =>  p.src_export_type_key == src_export_type_key);	
			
			try
			{//權限檢查
				if(!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format("執行失敗");
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			
				// The record is loaded first because DeleteAsync takes the entity itself rather
				// than the key.
				var item = await myRepository.SingleOrDefaultAsync(filter);
			
				if(item != null)
				{
					await myRepository.DeleteAsync(item);
					await myRepository.SaveAsync(string.Format("刪除{0}-{1}.{2}-{3}-{4}-{5}",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key));
				}
				else
				{
					// DidError stays false here, so a missing row goes down the success path with
					// a null Model.
					myRepository.DidError = false;
					myRepository.Message = "查無資料";
				}
				
				
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					// The deleted record is returned so the caller can see what was removed; it is
					// null when nothing matched.
					response.Model = item;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = ex.GetException();
				response.Message = string.Format("刪除失敗");				
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();			
			}
				
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
        }
        
		/// <summary>
		/// An explicit route that returns SQL text produced by the repository for the keyed record;
		/// it needs only read permission.
		/// </summary>
		[HttpGet]
		[Route("api/FileExportedHeader/get_insert_sql")]
		public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq,string schemaname,string tablename,string db_conn_id,string parameter_column_group,string src_export_type_key)
		{
			string action = "getInsertSQLAsync";
			loginUserName = GetLoginUserName();
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
			SingleModelResponse<string> response = new SingleModelResponse<string>();
			response.Controller = Controller;
			response.Action = action;

			//權限檢查
			if(!Auth.CanBatch())
			{
				response.DidError = true;
				response.ErrorMessage = "無權限執行";
				response.Message = string.Format("執行失敗");
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}
		
			// This method and getUpdateSQLAsync have no try/catch, so an exception from the
			// repository call is not turned into an error response here.
			response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key);
		
			if (myRepository.DidError)
			{
				response.DidError = true;
				response.ErrorMessage = myRepository.ErrorMessage;
				response.Message = myRepository.Message;
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}
			
			// DidError was just set to false, so the logging and Close block below always runs on
			// this path.
			response.DidError = false;
			response.ErrorMessage = "";
			response.Message = myRepository.Message;
			
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}			
			return response;
		}
        
		/// <summary>
		/// Same flow as getInsertSQLAsync, but asks the repository for update SQL on its own fixed
		/// route.
		/// </summary>
		[HttpGet]
		[Route("api/FileExportedHeader/get_update_sql")]
		public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq,string schemaname,string tablename,string db_conn_id,string parameter_column_group,string src_export_type_key)
		{
			string action = "getUpdateSQLAsync";
			loginUserName = GetLoginUserName();
			myRepository = new FileExportedHeaderRepository(sbpDbContext, loginUserName,repository_name,action);
			SingleModelResponse<string> response = new SingleModelResponse<string>();
			response.Controller = Controller;
			response.Action = action;

			//權限檢查
			if(!Auth.CanBatch())
			{
				response.DidError = true;
				response.ErrorMessage = "無權限執行";
				response.Message = string.Format("執行失敗");
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}
		
			// Repository failures are reported through its DidError flag and handled by the early
			// return below, exactly as in the insert-SQL endpoint.
			response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key);
		
			if (myRepository.DidError)
			{
				response.DidError = true;
				response.ErrorMessage = myRepository.ErrorMessage;
				response.Message = myRepository.Message;
				WriteNLog(nlog_type.Error,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}
			
			response.DidError = false;
			response.ErrorMessage = "";
			response.Message = myRepository.Message;
			
			if(!response.DidError)
			{
				WriteNLog(nlog_type.Warn,Controller,action,JsonConvert.SerializeObject(response));
				myRepository.Close();
			}			
			return response;
		}
	}
}
