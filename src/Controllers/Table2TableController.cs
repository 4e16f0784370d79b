/*
 * Serves HTTP endpoints to list, read, replace, partially update, create and delete transfer
 * settings (rows of table2tableViewModel keyed by exec_table_seq), and to ask the repository for a
 * generated merge SQL string. Every action follows one shape: read the login user, build a fresh
 * Table2TableRepository over the controller's single context, check a permission through Auth, run
 * the query or write, then copy the repository's DidError, ErrorMessage and Message into the
 * response. When Auth.IsOwner() is true, the list, read, update, patch and delete lookups are
 * limited to rows whose creator is the current user. Failures are logged at Error level, successes
 * at Warn, and the repository is closed before returning.
 */
using LinqKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;


namespace LandeTo.Controllers
{
	[Authorize]
    public class Table2TableController : TableSetController
    {
		/// <summary>
		/// Replaced by a new repository at the start of every action, so the error flags read after
		/// each call belong to the request being served.
		/// </summary>
		private SBPBatchSettingData.Repository.Table2TableRepository myRepository;
		/// <summary>
		/// Created once per controller instance and handed to every repository the actions build.
		/// </summary>
		private SBPBatchSettingData.Models.CommSBPEntities drarovioDbContext;
		/// <summary>
		/// Set at the start of each action; the owner filters capture it, so it must be assigned
		/// before any query runs.
		/// </summary>
		private string loginUserName;
		/// <summary>
		/// Passed to every repository as its name, while Controller below is copied into each
		/// response and log line.
		/// </summary>
		private string repository_name = "Table2Table";
		private string Controller = " Table2Table";
		public Table2TableController()
		{
			drarovioDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
		}


		/// <summary>
		/// Returns one page of settings matching keyword; pageSize, pageNumber and order_type go to
		/// QueryAsync unchanged, and the page values are also echoed in the response.
		/// </summary>
		[HttpGet]
		public async Task<ListModelResponse<table2tableViewModel>> GetListsAsync(string keyword = "",
			int pageSize = 0, int pageNumber = 0,
			bool order_type = true)
		{
			var action = "GetListsAsync";
			loginUserName = GetLoginUserName();
			myRepository = new SBPBatchSettingData.Repository.Table2TableRepository(drarovioDbContext, loginUserName, repository_name, action);
			var response = new ListModelResponse<table2tableViewModel>();
			response.Controller = Controller; response.Action = action;

			try
			{
				// Denied callers get an error response before any query runs. Close is called here
				// because this early return skips the closing line at the end.
				if (!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}

				string schemaname = "";
				string tablename = "";
				response.PageSize = pageSize;
				response.PageNumber = pageNumber;
				// The starter begins as match-everything, so with no owner rule and no keyword
				// every row is returned; each And narrows it.
				var filter = PredicateBuilder.New<table2tableViewModel>(true);

				if (Auth.IsOwner())
				{
					// The lambda reads the loginUserName field through this, so it sees the value
					// assigned at the top of the action.
					filter = filter.And(p => p.creator == this.loginUserName);
				}

				var keyfilter = PredicateBuilder.New<table2tableViewModel>(true);

				if (!string.IsNullOrEmpty(keyword))
				{
					// A keyword with exactly one dot is read as schema.table: "dbo.orders" gives
					// schemaname "dbo" and tablename "orders". Any other part count leaves both
					// empty, so "orders" or "a.b.c" falls through to the broad search below with
					// the whole keyword.
					var karray = keyword.Split('.');
					if (karray.Length == 2)
					{
						schemaname = karray[0];
						tablename = karray[1];
					}

					// The schema must equal either the target or the source schema; for "dbo."
					// only this filter applies because tablename stays empty.
					if (!string.IsNullOrEmpty(schemaname))
					{
						filter = filter.And(p => p.schemaname == schemaname || p.src_schema == schemaname);
					}
					if (!string.IsNullOrEmpty(tablename))
					{
						// The target table name is matched by substring, while the source table
						// name must match exactly.
						filter = filter.And(p => p.tablename.Contains(tablename) || p.src_tablename == tablename);
					}

					// Runs whenever no schema was parsed, including ".orders": tablename "orders"
					// has already narrowed the filter, and the full text ".orders" must then also
					// match one of the fields below.
					if (string.IsNullOrEmpty(schemaname))
					{
						// On a LinqKit starter the first Or replaces the default true, so this
						// group holds only when some listed field matches. Both schemas and
						// import_mode_key use equality; the other fields use Contains.
						keyfilter = keyfilter.Or(p => p.src_schema == keyword);
						keyfilter = keyfilter.Or(p => p.src_tablename.Contains(keyword));
						keyfilter = keyfilter.Or(p => p.schemaname == keyword);
						keyfilter = keyfilter.Or(p => p.tablename.Contains(keyword));
						
						keyfilter = keyfilter.Or(p => p.import_mode_key == keyword);
						keyfilter = keyfilter.Or(p => p.import_mode.Contains(keyword));

						keyfilter = keyfilter.Or(p => p.exec_group.Contains(keyword));
						keyfilter = keyfilter.Or(p => p.where_condition.Contains(keyword));
						// The OR group is joined with And, so an owner's keyword search still
						// covers only their own rows.
						filter = filter.And(keyfilter);
					}
				}

				// Repository failures are reported through its DidError flag, so the flag is
				// checked right after the call.
				response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
				
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}

				// TotalRows is read from the repository after the query, and PageRows is the count
				// of rows in the returned page.
				response.TotalRows = myRepository.GetTotalRows();
				response.PageRows = response.Model.Count();

				// An empty result is not an error; only the message changes.
				if (myRepository.GetTotalRows() > 0) { response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows); }
				else { response.Message = String.Format("查詢無資料"); }
			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("查詢失敗");
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
			}
			// Only requests that did not fail reach this with DidError false; every error branch
			// has already logged and closed, so Close runs once per request.
			if (!response.DidError) { WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject((object)response)); myRepository.Close(); }
			return response;
		}


		/// <summary>
		/// API:取得單筆資料
		/// </summary>
		[HttpGet]
		public async Task<SingleModelResponse<table2tableViewModel>> GetAsync(long id)
		{
			var action = "GetAsync";
			loginUserName = GetLoginUserName();
			myRepository = new Table2TableRepository(drarovioDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<table2tableViewModel>();
			response.Controller = Controller; response.Action = action;

			// The id and owner conditions share one filter, so a row owned by someone else looks
			// the same as a missing row.
			var filter = PredicateBuilder.New<table2tableViewModel>(true);
			filter = filter.And(p => p.exec_table_seq == id);
			if (Auth.IsOwner())
			{
				filter = filter.And(p => p.creator == loginUserName);
			}
			try
			{
				if (!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}

				response.Model = await myRepository.SingleOrDefaultAsync(filter);

				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}

				// A missing row is not an error: Model stays null and the message, picked from the
				// repository's row count after the lookup, reports no data for the id.
				response.DidError = false;
				response.ErrorMessage = "";
				if (myRepository.GetTotalRows() > 0) { response.Message = String.Format("查詢{0}成功", id); }
				else { response.Message = String.Format("查詢{0}無資料", id); }
			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("查詢失敗");
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
			}
			if (!response.DidError) { WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject((object)response)); myRepository.Close(); }
			return response;
		}


		/// <summary>
		/// API:ODATA修改資料
		/// </summary>
		[HttpPut]
		public async Task<SingleModelResponse<table2tableViewModel>> UpdateAsync(long id, table2tableViewModel entity)
		{
			var action = "UpdateAsync";
			loginUserName = GetLoginUserName();
			// The request body is logged before the permission check, so denied attempts are
			// recorded too.
			WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject((object)entity));
			myRepository = new SBPBatchSettingData.Repository.Table2TableRepository(drarovioDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<table2tableViewModel>();
			response.Controller = Controller; response.Action = action;
			// The route id overwrites any id in the body, so the row replaced is the one named in
			// the URL.
			entity.exec_table_seq = id;
			try
			{
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}
				// Owners must already own the row: the lookup needs both id and creator, and a
				// null result is reported as missing permission rather than missing data.
				if (Auth.IsOwner())
				{
					ExpressionStarter<table2tableViewModel> filter = PredicateBuilder.New<table2tableViewModel>(true);
					filter = filter.And(p => p.exec_table_seq == id && p.creator == loginUserName);
					if (await myRepository.SingleOrDefaultAsync(filter) == null)
					{
						response.DidError = true;
						response.ErrorMessage = "無權限執行";
						response.Message = String.Format("執行失敗");
						WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
						myRepository.Close();
						return response;
					}
				}
				// The whole posted entity goes to Update, unlike PatchAsync, which applies only
				// the fields the client sent to the stored row.
				myRepository.Update(entity);
				await myRepository.SaveAsync(String.Format("更新{0}", id));
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					// The response echoes the posted entity rather than rereading the stored row.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
				}

			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("更新{0}失敗", id);
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
			}
			if (!response.DidError) { WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject((object)response)); myRepository.Close(); }
			return response;
		}

		/// <summary>
		/// API:ODATA修改資料
		/// </summary>
		[HttpPatch]
		public async Task<SingleModelResponse<table2tableViewModel>> PatchAsync(long id, Delta<table2tableViewModel> entity)
		{
			var action = "PatchAsync";
			loginUserName = GetLoginUserName();
			WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject((object)entity));
			myRepository = new SBPBatchSettingData.Repository.Table2TableRepository(drarovioDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<table2tableViewModel>();
			response.Controller = Controller; response.Action = action;

			// Same filter as GetAsync; it is used both to load the row before patching and to
			// reread it afterwards.
			var filter = PredicateBuilder.New<table2tableViewModel>(true);
			filter = filter.And(p => p.exec_table_seq == id);
			if (Auth.IsOwner())
			{
				filter = filter.And(p => p.creator == loginUserName);
			}


			table2tableViewModel model = null;
			try
			{
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}
				// The current row is loaded first because Delta.Patch copies only the properties
				// set in the request onto an existing object.
				model = await myRepository.SingleOrDefaultAsync(filter);
				if (model != null)
				{
					entity.Patch(model);
					myRepository.Update(model);
					await myRepository.SaveAsync(String.Format("更新{0}", id));
				}
				else
				{
					// Setting the repository flag routes the missing row into the shared error
					// branch below, so a patch of an unknown or foreign id fails.
					myRepository.DidError = true;
					myRepository.ErrorMessage = "查無資料異常";
				}

				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = "";
					response.Message = myRepository.Message;
					// The row is read again with the same filter so the response shows the stored
					// state after the save.
					response.Model = await myRepository.SingleOrDefaultAsync(filter);
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
				}
			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("更新失敗");
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
			}
			if (!response.DidError) { WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject((object)response)); myRepository.Close(); }
			return response;
		}


		/// <summary>
		/// API:新增資料
		/// </summary>
		[HttpPost]
		public async Task<SingleModelResponse<table2tableViewModel>> InsertAsync(table2tableViewModel entity)
		{
			var action = "InsertAsync";
			loginUserName = GetLoginUserName();
			WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject((object)entity));
			myRepository = new SBPBatchSettingData.Repository.Table2TableRepository(drarovioDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<table2tableViewModel>();
			response.Controller = Controller; response.Action = action;

			try
			{
				// Insert needs the edit permission; there is no owner check because the row does
				// not exist yet.
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}

				// A missing body is turned into a repository error so it reaches the shared error
				// branch instead of throwing on entity.
				if (entity != null)
				{
					await myRepository.InsertAsync(entity);
					await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_table_seq));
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
					// The response returns the entity object passed to InsertAsync.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
				}

			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("新增失敗");
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
			}
			if (!response.DidError) { WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject((object)response)); myRepository.Close(); }
			return response;
		}

		/// <summary>
		/// API:刪除一筆
		/// </summary>
		[HttpDelete]
		public async Task<SingleModelResponse<table2tableViewModel>> DeleteAsync(long id)
		{
			var action = "DeleteAsync";
			loginUserName = GetLoginUserName();
			myRepository = new Table2TableRepository(drarovioDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<table2tableViewModel>();
			response.Controller = Controller; response.Action = action;

			var filter = PredicateBuilder.New<table2tableViewModel>(true);
			// The owner condition below means a foreign row is treated the same as an absent one.
			filter = filter.And(p => p.exec_table_seq == id);
			if (Auth.IsOwner())
			{
				filter = filter.And(p => p.creator == loginUserName);
			}

			try
			{
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
					return response;
				}

				var entity = await myRepository.SingleOrDefaultAsync(filter);
				if (entity != null)
				{
					await myRepository.DeleteAsync(entity);
					await myRepository.SaveAsync(String.Format("刪除{0}", id));
				}
				else
				{
					// Unlike PatchAsync, a missing row counts as success: DidError is cleared, the
					// message says no data, and Model is returned as null.
					myRepository.DidError = false;
					myRepository.Message = "查無資料";
				}

				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					// On success the deleted entity is returned so the caller can see what was
					// removed.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
					myRepository.Close();
				}

			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("刪除失敗");
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
			}
			if (!response.DidError) { WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject((object)response)); myRepository.Close(); }
			return response;
		}


		/// <summary>
		/// Returns a merge SQL string built by the repository from source and target names, import
		/// mode, last-data settings and exec group, all taken from the query string. Only CanBatch
		/// is required, the same permission as reading.
		/// </summary>
		[HttpGet]
		[Route("api/table2table/get_merge_sql")]
		public async Task<SingleModelResponse<string>> gen_merge_sqlAsync(string src_schemaname, string src_tablename
			, string where_condition, string schemaname, string tablename, 
			string import_mode_key,string last_data_type_key,string last_data_column_name
			,string exec_group)
		{
			var action = "gen_merge_sqlAsync";
			loginUserName = GetLoginUserName();
			myRepository = new SBPBatchSettingData.Repository.Table2TableRepository(drarovioDbContext, loginUserName, repository_name, action);
			var response = new SingleModelResponse<string>();
			response.Controller = Controller; response.Action = action;

			if (!Auth.CanBatch())
			{
				response.DidError = true;
				response.ErrorMessage = "無權限執行";
				response.Message = String.Format("執行失敗");
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
				return response;
			}

			// Every parameter is passed to the repository in the same order it is declared; the
			// repository reports problems through DidError.
			response.Model = await myRepository.gen_merge_sqlAsync(src_schemaname, src_tablename
			, where_condition, schemaname, tablename, import_mode_key, last_data_type_key, last_data_column_name, exec_group);
			

			if (myRepository.DidError)
			{
				response.DidError = true;
				response.ErrorMessage = myRepository.ErrorMessage;
				// Message carries the repository's error text here, not its Message.
				response.Message = myRepository.ErrorMessage;
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject((object)response));
				myRepository.Close();
			}
			else
			{
				response.DidError = false;
				response.ErrorMessage = "";
				response.Message = myRepository.Message;
				
			}
			
			
			// As in the other actions, the error branch has already closed the repository, so this
			// closes it only on success.
			if (!response.DidError) { WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject((object)response)); myRepository.Close(); }
			return response;
		}

	}
}
