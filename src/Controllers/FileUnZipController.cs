/*
 * Serves HTTP list, fetch, update, patch and insert calls for file_unzip records, each going
 * through a FileUnZipRepository built for that call. The controller's single CommSBPEntities
 * context is shared by every repository it creates. Each action first checks batch rights, and
 * when Auth.IsOwner() holds it limits the rows to those whose creator is the logged-in user.
 * Failures are reported through DidError, ErrorMessage and Message on the returned response rather
 * than as HTTP errors, and are logged with WriteNLog. The error or success branch calls
 * myRepository.Close() once before the response returns.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Linq.Expressions;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using LinqKit;
using SBPUTIL;
using Newtonsoft.Json;
using NLog;



namespace LandeTo.Controllers
{
	[Authorize]
	public class FileUnZipController : FileController
	{
		/// <summary>
		/// Replaced at the start of every action, so it only ever holds the repository for the call
		/// in progress.
		/// </summary>
		private FileUnZipRepository myRepository;
		/// <summary>
		/// Created once per controller instance and handed to each repository that instance builds.
		/// </summary>
		private CommSBPEntities sbpDbContext;
		/// <summary>
		/// Refreshed from GetLoginUserName() at the start of each action. The owner filters and the
		/// repository both read it.
		/// </summary>
		private string loginUserName;
		private string repository_name = "FileUnZip";
		/// <summary>
		/// Copied into every response and log entry so a record names the controller it came from.
		/// </summary>
		private string Controller = "FileUnZip";
		public FileUnZipController(){
  			sbpDbContext= new CommSBPEntities();
		}
		///<summary>
		///查詢清單
		///</summary>
		///<returns>list of file_unzip information</returns>
		[HttpGet]
		public async Task<ListModelResponse<file_unzipViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
		{
			string action = "GetListsAsync";
			// The user name must be set before the repository is built, because the constructor
			// receives it along with the action name.
			this.loginUserName = GetLoginUserName();
			this.myRepository = new FileUnZipRepository(sbpDbContext, loginUserName, repository_name, action);

			ListModelResponse<file_unzipViewModel> response = new ListModelResponse<file_unzipViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			try
			{
				// Reading needs only CanBatch. The update, patch and insert actions check the
				// stricter CanEditBatch instead.
				if (!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				// Echoes the paging input back unchanged. QueryAsync decides what a pageSize or
				// pageNumber of 0 means.
				response.PageSize = pageSize;
				response.PageNumber = pageNumber;
				// Both predicates start as true, so any condition that is never added leaves the
				// query unconstrained.
				var filter = PredicateBuilder.New<file_unzipViewModel>(true);
				var keyword_filter = PredicateBuilder.New<file_unzipViewModel>(true);
				// Owners get a creator filter, so the list only holds rows they created. Other
				// users see every row.
				if (Auth.IsOwner())
				{
					//編輯人員只能抓自己
					filter = filter.And(p => p.creator == this.loginUserName);
				}
				if (!String.IsNullOrEmpty(exec_group))
				{
					filter = filter.And(p => p.exec_group == exec_group);
				}

				if (!String.IsNullOrEmpty(keyword))
				{
					// TryParse leaves 0 on failure. For example, keyword "abc" matches rows with
					// exec_file_seq 0 or any text field containing "abc". Keyword "42" matches seq
					// 42 or text containing "42".
					long exec_file_seq = 0;
					Int64.TryParse(keyword, out exec_file_seq);
					keyword_filter = keyword_filter.Or(p => p.exec_file_seq==exec_file_seq);
					keyword_filter = keyword_filter.Or(p => p.file_keyword.Contains(keyword));
					keyword_filter = keyword_filter.Or(p => p.note.Contains(keyword));
					keyword_filter = keyword_filter.Or(p => p.exec_group.Contains(keyword));
					// The four keyword tests are OR-ed together and then AND-ed with the owner and
					// group filters, so a row must match at least one keyword field.
					filter = filter.And(keyword_filter);
				}
				// order_type is passed through unchanged; its meaning for sort order belongs to
				// the repository.
				response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// TotalRows is the repository's count for the whole query, while PageRows counts
				// only the rows returned on this page.
				response.TotalRows = myRepository.GetTotalRows();
				response.PageRows = response.Model.Count();
				if (myRepository.GetTotalRows() > 0)
				{
					response.Message = String.Format("Total of records: {0},current of records:{1}",
						response.TotalRows, response.PageRows);
				}
				else
				{
					response.Message = String.Format("查詢無資料");
				}
			}
			catch (Exception e)
			{
				// The error branches close the repository here, and the DidError check below then
				// skips the second Close.
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("查詢失敗");
				this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			// A successful read is still logged, at Warn level with the full serialized response.
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}

		///<summary>
		///查詢個一筆資料
		///</summary>
		///<returns></returns>
		[HttpGet]
		public async Task<SingleModelResponse<file_unzipViewModel>> GetAsync(long id)
		{
			string action = "GetAsync";
			this.loginUserName = GetLoginUserName();
			this.myRepository = new FileUnZipRepository(sbpDbContext, loginUserName, repository_name, action);

			SingleModelResponse<file_unzipViewModel> response = new SingleModelResponse<file_unzipViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			// The id filter is built before the permission check, so the owner clause at 148 is
			// added to it.
			var filter = PredicateBuilder.New<file_unzipViewModel>(true);
			filter = filter.And(p => p.exec_file_seq == id);
			try
			{
				if (!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				if (Auth.IsOwner())
				{
					//編輯人員只能抓自己
					filter = filter.And(p => p.creator == this.loginUserName);
				}
				// Returns null when no row matches the id together with any owner clause, so an
				// owner asking for another user's row gets an empty Model.
				response.Model = await myRepository.SingleOrDefaultAsync(filter);
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				response.DidError = false;
				response.ErrorMessage = "";
				// The message is chosen from the repository's row count rather than by testing
				// Model for null.
				if (myRepository.GetTotalRows() > 0)
				{
					response.Message = String.Format("查詢{0}成功", id);
				}
				else
				{
					response.Message = String.Format("查詢{0}無資料", id);
				}
			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("查詢{0}失敗", id);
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

		///<summary>
		///更新資料
		///</summary>
		///<returns>編輯狀態</returns>
		[HttpPut]
		public async Task<SingleModelResponse<file_unzipViewModel>> UpdateAsync(long id, file_unzipViewModel entity)
		{
			string action = "UpdateAsync";
			this.loginUserName = GetLoginUserName();
			// The request body is logged at Info before any permission check, so rejected calls
			// leave a trace too.
			this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
			this.myRepository = new FileUnZipRepository(sbpDbContext, loginUserName, repository_name, action);

			SingleModelResponse<file_unzipViewModel> response = new SingleModelResponse<file_unzipViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			// The route id overrides any exec_file_seq in the body, so the update always targets
			// the row named in the URL.
			entity.exec_file_seq = id;
			try
			{
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// The lookup matches the id and the current creator, and it only runs when the
				// user is an owner.
				var ownerFilter = PredicateBuilder.New<file_unzipViewModel>(true);
				ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
				ownerFilter = ownerFilter.And(p => p.creator == this.loginUserName);
				// The && short-circuits, so non-owners skip the lookup and go straight to the
				// update. For owners, a null lookup marks an error instead of updating.
				if (Auth.IsOwner() && await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
				{
					//編輯人員只能更新自己
					myRepository.DidError = true;
					myRepository.ErrorMessage = "查無資料異常";
				}
				else
				{
					// The update is staged first, and SaveAsync then commits it with a message
					// naming the id.
					await myRepository.UpdateAsync(entity);
					await myRepository.SaveAsync(string.Format("更新{0}", id));
				}
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					// Returns the submitted entity as sent, with the id overwritten, not a fresh
					// read from storage.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("更新{0}失敗", id);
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

		///<summary>
		///更新特定欄位資料
		///</summary>
		///<returns>編輯狀態</returns>
		[HttpPatch]
		public async Task<SingleModelResponse<file_unzipViewModel>> PatchAsync(long id, Delta<file_unzipViewModel> entity)
		{
			string action = "PatchAsync";
			this.loginUserName = GetLoginUserName();
			this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
			this.myRepository = new FileUnZipRepository(sbpDbContext, loginUserName, repository_name, action);

			SingleModelResponse<file_unzipViewModel> response = new SingleModelResponse<file_unzipViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			// The same filter is used to find the row to patch and to re-read it afterwards, so an
			// owner's creator clause applies to both.
			var filter = PredicateBuilder.New<file_unzipViewModel>(true);
			filter = filter.And(p => p.exec_file_seq == id);
			file_unzipViewModel viewModel = null;
			try
			{
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				if (Auth.IsOwner())
				{
					//編輯人員只能更新自己
					filter = filter.And(p => p.creator == this.loginUserName);
				}
				viewModel = await myRepository.SingleOrDefaultAsync(filter);
				if (viewModel != null)
				{
					// Delta copies only the properties present in the request onto the loaded row;
					// the other fields keep their stored values.
					entity.Patch(viewModel);
					await myRepository.UpdateAsync(viewModel);
					await myRepository.SaveAsync(string.Format("更新{0}", id));
				}
				else
				{
					// A missing row, or an owner's row created by someone else, ends up here as an
					// error.
					myRepository.DidError = true;
					myRepository.ErrorMessage = "查無資料異常";
				}
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = "";
					response.Message = myRepository.Message;
					// Re-queries after saving so the response shows the stored row rather than the
					// in-memory copy.
					response.Model = await myRepository.SingleOrDefaultAsync(filter);
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("更新{0}失敗", id);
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

		///<summary>
		///新增資料
		///</summary>
		///<returns>新增狀態</returns>
		[HttpPost]
		public async Task<SingleModelResponse<file_unzipViewModel>> InsertAsync(file_unzipViewModel entity)
		{
			string action = "InsertAsync";
			this.loginUserName = GetLoginUserName();
			this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
			this.myRepository = new FileUnZipRepository(sbpDbContext, loginUserName, repository_name, action);

			SingleModelResponse<file_unzipViewModel> response = new SingleModelResponse<file_unzipViewModel>();
			response.Controller = this.Controller;
			response.Action = action;
			try
			{
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = String.Format("執行失敗");
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// A null body, for example when the JSON cannot be bound, is turned into a
				// repository error instead of calling InsertAsync.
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
				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = "";
					response.Message = myRepository.Message;
					// Returns the entity object that was passed to InsertAsync. Any key it holds
					// is whatever that object carries after the save.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
				}
			}
			catch (Exception e)
			{
				response.DidError = true;
				response.ErrorMessage = util.GetException(e);
				response.Message = String.Format("新增失敗");
				this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			// As in the other actions, only the success path closes here. Every error path has
			// already closed the repository before it got here.
			if (!response.DidError)
			{
				this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
	}
}
