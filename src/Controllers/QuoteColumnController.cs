/*
 * Exposes a Web API over quote column records keyed by schema, table and column name. It offers
 * paged listing, single lookup, full update, partial patch, insert and delete, plus two routes
 * that return generated insert or update SQL text. Each action reads the caller's login name,
 * builds a fresh QuoteColumnRepository on the controller's database context, and checks Auth
 * before touching data: CanBatch for reads and SQL generation, CanEditBatch for writes. Outcomes
 * go back in a response envelope with DidError, ErrorMessage and Message rather than as HTTP
 * errors, and the repository's own DidError flag is copied into it after each call. Errors are
 * logged at Error level, successes at Warn.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;

using LandeTo.Responses;
using SBPUTIL;
using LinqKit;

namespace LandeTo.Controllers
{
	/// <summary>
	/// Only authenticated callers reach any action; the Auth checks inside each action narrow
	/// access further.
	/// </summary>
	[Authorize]
	public class QuoteColumnController : BaseApiController
	{
		/// <summary>
		/// Replaced at the start of every action and used until that action calls Close, so each
		/// request works through its own repository instance.
		/// </summary>
		QuoteColumnRepository myRepository;
		/// <summary>
		/// Created once in the constructor and handed to every repository this controller instance
		/// builds.
		/// </summary>
		CommSBPEntities sbpDbContext;
		string loginUserName;
		/// <summary>
		/// Passed to the repository constructor together with the user and action names.
		/// </summary>
		private string repository_name = "QuoteColumn";
		/// <summary>
		/// Copied into every response envelope and every log entry as the controller name.
		/// </summary>
		private string Controller = "QuoteColumn";
		public QuoteColumnController()
		{
			sbpDbContext = new CommSBPEntities();
		}
		#region GetLists
		[HttpGet]
		public async Task<ListModelResponse<quote_columnViewModel>> GetListsAsync(string schemaname = "", string tablename = "", string columnname = "", int pageSize = 0, int pageNumber = 0)
		{
			string action = "GetListsAsync";
			// Stored before the repository is built because the repository constructor takes the
			// login name.
			loginUserName = this.GetLoginUserName();
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name,action);
			var response = new ListModelResponse<quote_columnViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			try
			{
				// A denied caller gets the fixed error text, an Error log entry and a closed
				// repository, and returns before any query runs.
				if (Auth.CanBatch() == false)
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = $"執行失敗";
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// Paging values are echoed into the response exactly as received, including the
				// default of 0, and passed unchanged to QueryAsync.
				response.PageSize = pageSize;
				response.PageNumber = pageNumber;
				// Starting from a true expression lets each optional filter be joined with And, so
				// with no filters every row matches. For example, schemaname "dbo" with columnname
				// "amt" gives schemaname == "dbo" && columnname.Contains("amt"), and the empty
				// tablename adds no clause.
				var predicate = PredicateBuilder.New<quote_columnViewModel>(true);
				
				if (!string.IsNullOrEmpty(schemaname))
				{
					predicate = predicate.And(p => p.schemaname == schemaname);
				}
				if (!string.IsNullOrEmpty(tablename))
				{
					predicate = predicate.And(p => p.tablename == tablename);
				}
				if (!string.IsNullOrEmpty(columnname))
				{
					// Unlike schema and table, which must match exactly, the column name is
					// matched as a substring.
					predicate = predicate.And(p => p.columnname.Contains(columnname));
				}
				response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate);
				
				// The repository reports failures through its DidError, ErrorMessage and Message
				// properties, so they are checked after the call rather than relying on an
				// exception.
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// TotalRows comes from the repository, while PageRows counts only the rows
				// returned in Model. The message branch uses the repository count, so an empty
				// result gets the no-data text.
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
				// After this catch the DidError check below is false, so Close is called only here
				// on this path.
				response.DidError = true;
				response.ErrorMessage = util.GetException(ex);
				response.Message = $"查詢失敗";
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			// Only the success path reaches this block; error branches have already logged and
			// closed the repository.
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		#endregion
		#region Get
		[HttpGet]
		public async Task<SingleModelResponse<quote_columnViewModel>> GetAsync(string schemaname,string tablename,string columnname)
		{
			string action = "GetAsync";
			loginUserName = this.GetLoginUserName();
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<quote_columnViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			// All three key parts must match exactly, so at most one record is expected.
			var predicate = PredicateBuilder.New<quote_columnViewModel>(true);
			predicate = predicate.And(p => p.schemaname == schemaname);
			predicate = predicate.And(p => p.tablename == tablename);
			predicate = predicate.And(p => p.columnname == columnname);
			try
			{
				if (Auth.CanBatch() == false)
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = $"執行失敗";
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// When no row matches, Model is left as whatever SingleOrDefaultAsync returned and
				// the message is chosen from GetTotalRows below.
				response.Model = await myRepository.SingleOrDefaultAsync(predicate);
				
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// Errors are cleared explicitly, so a found and a not-found result are both
				// reported as success and differ only in Message.
				response.DidError = false;
				response.ErrorMessage = "";
				if (myRepository.GetTotalRows() > 0)
				{
					response.Message = $"查詢{schemaname}.{tablename}.{columnname}成功";
					
				}
				else
				{
					response.Message = $"查詢{schemaname}.{tablename}.{columnname}無資料";
					
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(ex);
				response.Message = $"查詢失敗";
				this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
			
		}
		#endregion
		#region Update
		[HttpPut]
		public async Task<SingleModelResponse<quote_columnViewModel>> UpdateAsync(string schemaname,string tablename,string columnname, [FromBody]quote_columnViewModel entity)
		{
			string action = "UpdateAsync";
			loginUserName = this.GetLoginUserName();
			// The raw request body is logged at Info before the repository exists or permissions
			// are checked.
			WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<quote_columnViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			// The key from the route overwrites any key in the body. A body with tablename "A"
			// sent to a URL with tablename "B" therefore updates B.
			entity.schemaname = schemaname;
			entity.tablename = tablename;
			entity.columnname = columnname;

			try
			{
				if (Auth.CanEditBatch() == false)
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = $"執行失敗";
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				
				// Update only stages the change, and SaveAsync commits it with a description built
				// from the key. On success the entity is returned as sent, not reloaded.
				myRepository.Update(entity);
				await myRepository.SaveAsync($"更新{schemaname}.{tablename}.{columnname}");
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
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(ex);
				response.Message = $"更新{schemaname}.{tablename}.{columnname}失敗";
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		#endregion
		#region Patch
		[HttpPatch]
		public async Task<SingleModelResponse<quote_columnViewModel>> PatchAsync(string schemaname,string tablename,string columnname, Delta<quote_columnViewModel> entity)
		{
			string action = "PatchAsync";
			loginUserName = this.GetLoginUserName();
			WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<quote_columnViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			// The same filter is used twice: once to load the stored row and once to reload it
			// after saving.
			var filter = PredicateBuilder.New<quote_columnViewModel>(true);
			filter = filter.And(p => p.schemaname == schemaname);
			filter = filter.And(p => p.tablename == tablename);
			filter = filter.And(p => p.columnname == columnname);

			quote_columnViewModel row = null;
			try
			{
				if (Auth.CanEditBatch() == false)
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = $"執行失敗";
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// The stored row is loaded first because Delta.Patch copies only the properties
				// present in the request onto an existing object. Fields the caller omitted keep
				// their stored values.
				row = await myRepository.SingleOrDefaultAsync(filter);
				if (row != null)
				{
					entity.Patch(row);
					myRepository.Update(row);
					await myRepository.SaveAsync($"更新{schemaname}.{tablename}.{columnname}");
				}
				else
				{
					// A missing row is reported by setting the repository's own error flags, so
					// the shared branch below turns it into a failed response.
					myRepository.DidError = true;
					myRepository.ErrorMessage = $"查無資料異常";
				}
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = "";
					response.Message = myRepository.Message;
					// The row is read again after saving, so the response shows the stored state
					// rather than the patched in-memory object.
					response.Model = await myRepository.SingleOrDefaultAsync(filter);
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				// Any exception from loading, patching or saving ends here with a generic failure
				// message; the key is not included in it.
				response.DidError = true;
				response.ErrorMessage = util.GetException(ex);
				response.Message = $"更新失敗";
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		#endregion
		#region Insert
		[HttpPost]
		public async Task<SingleModelResponse<quote_columnViewModel>> InsertAsync([FromBody]quote_columnViewModel entity)
		{
			string action = "InsertAsync";
			loginUserName = this.GetLoginUserName();
			// The incoming body is logged before the null check, so an empty request is also
			// recorded.
			WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<quote_columnViewModel>();
			response.Controller = this.Controller;
			response.Action = action;


			try
			{
				if (Auth.CanEditBatch() == false)
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = $"執行失敗";
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				// A missing or unbound body leaves entity null. It is turned into an error through
				// the repository flags instead of throwing.
				if (entity != null)
				{
					// The key parts are copied before InsertAsync so the save description uses the
					// values the caller supplied.
					string schemaname = entity.schemaname, tablename = entity.tablename, columnname = entity.columnname;
					await myRepository.InsertAsync(entity);
					await myRepository.SaveAsync($"新增{schemaname}.{tablename}.{columnname}");
				}
				else
				{
					myRepository.DidError = true;
					myRepository.ErrorMessage = $"查無資料來源資料";
				}
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = "";
					response.Message = myRepository.Message;
					// The response echoes the submitted entity; it is not re-read from storage.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(ex);
				response.Message = $"新增失敗";
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		#endregion
		#region Delete
		[HttpDelete]
		public async Task<SingleModelResponse<quote_columnViewModel>> DeleteAsync(string schemaname,string tablename,string columnname)
		{
			string action = "DeleteAsync";
			loginUserName = this.GetLoginUserName();
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<quote_columnViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			var predicate = PredicateBuilder.New<quote_columnViewModel>(true);
			predicate = predicate.And(p => p.schemaname == schemaname);
			predicate = predicate.And(p => p.tablename == tablename);
			predicate = predicate.And(p => p.columnname == columnname);
			try
			{
				if (Auth.CanEditBatch() == false)
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = $"執行失敗";
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				// The row is looked up first so the deleted record can be returned and a missing
				// key can be detected.
				quote_columnViewModel del = await myRepository.SingleOrDefaultAsync(predicate);
				if (del != null)
				{
					await myRepository.DeleteAsync(del);
					await myRepository.SaveAsync($"刪除{schemaname}.{tablename}.{columnname}");
				}
				else
				{
					// Deleting a key that does not exist counts as success. The response carries
					// the no-data message and a null Model.
					myRepository.DidError = false;
					myRepository.Message = $"查無資料";
				}
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					// Model holds the row as loaded before the delete, so callers can see what was
					// removed.
					response.Model = del;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(ex);
				response.Message = $"刪除失敗";
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}

		#endregion

		#region 客製區域
		/// <summary>
		/// These two actions use fixed attribute routes and return a generated SQL string instead
		/// of a record.
		/// </summary>
		[HttpGet]
		[Route("api/QuoteColumn/get_insert_sql")]
		public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename,string columnname)
		{
			string action = "getInsertSQLAsync";
			loginUserName = this.GetLoginUserName();
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<string>();
			response.Controller = this.Controller;
			response.Action = action;

			// Unlike the record actions, there is no try block here. An exception from the
			// repository call propagates out of the action instead of becoming an error response.
			if (Auth.CanBatch() == false)
			{
				response.DidError = true;
				response.ErrorMessage = "無權限執行";
				response.Message = $"執行失敗";
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}
			// The SQL text for the given key is produced by the repository and returned as Model.
			response.Model = await myRepository.Get_insert_sqlAsync(schemaname, tablename, columnname);
			if (myRepository.DidError)
			{
				response.DidError = true;
				response.ErrorMessage = myRepository.ErrorMessage;
				response.Message = myRepository.Message;
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			else
			{
				response.DidError = false;
				response.ErrorMessage = "";
				response.Message = myRepository.Message;
			}
			// The else branch above has just set DidError to false, so this block runs exactly
			// when the repository reported no error.
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;

		}
		[HttpGet]
		[Route("api/QuoteColumn/get_update_sql")]
		public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename, string columnname)
		{
			string action = "getUpdateSQLAsync";
			loginUserName = this.GetLoginUserName();
			myRepository = new QuoteColumnRepository(sbpDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<string>();
			response.Controller = this.Controller;
			response.Action = action;

			// Generating SQL needs only CanBatch, the same right as the read actions, not
			// CanEditBatch.
			if (Auth.CanBatch() == false)
			{
				response.DidError = true;
				response.ErrorMessage = "無權限執行";
				response.Message = $"執行失敗";
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}
			// Mirrors the insert variant but asks the repository for update SQL for the given key.
			response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename, columnname);
			if (myRepository.DidError)
			{
				response.DidError = true;
				response.ErrorMessage = myRepository.ErrorMessage;
				response.Message = myRepository.Message;
				WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			else
			{
				response.DidError = false;
				response.ErrorMessage = "";
				response.Message = myRepository.Message;
			}
			// Success is logged at Warn level with the generated SQL included in the serialized
			// response.
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;

		}
		#endregion

	}
}
