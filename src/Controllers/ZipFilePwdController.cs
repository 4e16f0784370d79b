/*
 * Web API controller that reads and writes zip_file_pwdViewModel records through
 * ZipFilePwdRepository: list, get by key, full update, partial patch, insert, delete, and two
 * actions that return SQL text for one record. Every action follows the same path. It reads the
 * login user name, creates a fresh repository over the shared context tagged with the action name,
 * and builds a response carrying Controller and Action. It then checks Auth (CanBatch for reads,
 * CanEditBatch for writes), calls the repository, copies its DidError, ErrorMessage and Message
 * into the response, logs it and closes the repository. Failures are reported inside the response
 * body, not as HTTP errors.
 */
using LinqKit;
using Newtonsoft.Json;
using NLog;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Controllers;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
	[Authorize]
	public class ZipFilePwdController : BaseApiController
	{
		/// <summary>
		/// Replaced at the start of every action; after each repository call, its DidError,
		/// ErrorMessage and Message carry the outcome that the action copies into the response.
		/// </summary>
		private ZipFilePwdRepository myRepository;
		/// <summary>
		/// Created once per controller instance and handed to every repository this instance
		/// creates, so all actions on one instance share it.
		/// </summary>
		private CommSBPEntities sbpDbContext;
		private string loginUserName;
		/// <summary>
		/// Passed with the action name to each repository constructor.
		/// </summary>
		private string repository_name = "ZipFilePwd";
		private string Controller = " ZipFilePwd"; // 有一個空格是為了讓LOG能有次序感
		public ZipFilePwdController()
		{
			sbpDbContext = new CommSBPEntities();
		}
		/// <summary>
		/// Returns one page of records with no filtering; pageSize and pageNumber default to 0 and
		/// go to QueryAsync unchanged, so what 0 means is decided there.
		/// </summary>
		[HttpGet]
		public async Task<ListModelResponse<zip_file_pwdViewModel>> GetListsAsync(int pageSize = 0, int pageNumber = 0)
		{
			string action = "GetListsAsync";

			loginUserName = GetLoginUserName();
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

			var response = new ListModelResponse<zip_file_pwdViewModel>
			{
				Controller = Controller,
				Action = action
			};

			try
			{
				// Read actions require CanBatch; a denied call logs the response at Error level,
				// closes the repository and returns before any query runs.
				if (!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format($"執行失敗");
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				response.PageSize = pageSize;
				response.PageNumber = pageNumber;
				// A predicate seeded with true matches every row, and since no And clauses are
				// added, the whole table is paged.
				var linq = PredicateBuilder.New<zip_file_pwdViewModel>(true);

				response.Model = await myRepository.QueryAsync(pageSize, pageNumber, linq);
				//錯誤處理
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				// TotalRows is the repository's full count and PageRows the size of the returned
				// page; for example, 37 rows with pageSize 10 gives the message "Total of records:
				// 37,current of records:10".
				response.TotalRows = myRepository.GetTotalRows();
				response.PageRows = response.Model.Count();
				// Zero total rows is still a success (DidError stays false); only the message
				// changes to the no-data text.
				if (myRepository.GetTotalRows() > 0)
				{
					response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
				}
				else
				{
					response.Message = string.Format($"查詢無資料");
				}
			}
			catch (Exception ex)
			{
				//錯誤
				response.DidError = true;
				response.ErrorMessage = SBPUTIL.util.GetException(ex);
				response.Message = string.Format($"查詢失敗");
				//Log
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				// The catch closes the repository and sets DidError, so the success block below is
				// skipped and Close runs only once on this path.
				myRepository.Close();
			}

			// Only the success path reaches this block, because every error path has either
			// returned or set DidError; successes are logged at Warn level.
			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		/// <summary>
		/// Fetches the single record whose zip_seq equals id and leaves Model as whatever
		/// SingleOrDefaultAsync returns.
		/// </summary>
		[HttpGet]
		public async Task<SingleModelResponse<zip_file_pwdViewModel>> GetAsync(int id)
		{
			string action = "GetAsync";

			loginUserName = GetLoginUserName();
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);


			var response = new SingleModelResponse<zip_file_pwdViewModel>
			{
				Controller = Controller,
				Action = action
			};
			var filter = PredicateBuilder.New<zip_file_pwdViewModel>(true);
			// The key filter is built before the try, so it is ready before the permission check
			// runs.
			filter = filter.And(p => (p.zip_seq == id));

			//若有錯誤訊息
			try
			{
				//驗證登入使用者日期批次的權限
				if (!Auth.CanBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format($"執行失敗");
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				response.Model = await myRepository.SingleOrDefaultAsync(filter);

				//錯誤處理
				if (myRepository.DidError)
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				response.DidError = false;
				response.ErrorMessage = "";

				// The success or no-data message is chosen by the repository's GetTotalRows count,
				// not by whether Model is null.
				if (myRepository.GetTotalRows() > 0)
				{
					response.Message = string.Format($"查詢成功");
				}
				else
				{
					response.Message = string.Format($"查詢無資料");
				}
			}
			catch (Exception ex)
			{
				//錯誤
				response.DidError = true;
				response.ErrorMessage = SBPUTIL.util.GetException(ex);
				response.Message = string.Format($"查詢失敗");
				//Log
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}

			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		/// <summary>
		/// Replaces a whole record with the request body; the route id decides which record is
		/// written.
		/// </summary>
		[HttpPut]
		public async Task<SingleModelResponse<zip_file_pwdViewModel>> UpdateAsync(int id, zip_file_pwdViewModel entity)
		{
			string action = "UpdateAsync";

			loginUserName = GetLoginUserName();
			// The incoming body is logged at Info before the permission check, so denied requests
			// are recorded too.
			WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);


			var response = new SingleModelResponse<zip_file_pwdViewModel>
			{
				Controller = Controller,
				Action = action
			};
			// The route id overwrites any zip_seq in the body; for example, PUT with id 5 and body
			// zip_seq 9 updates record 5.
			entity.zip_seq = id;
			//若有錯誤訊息
			try
			{
				//驗證登入使用者日期批次的權限
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format($"執行失敗");
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// Update only stages the change; SaveAsync commits it under the label "更新{id}",
				// and the repository error flag checked next reflects that save.
				myRepository.Update(entity);
				await myRepository.SaveAsync(string.Format($"更新{id}"));

				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					// The response echoes the entity as sent, with zip_seq set from the route,
					// rather than re-reading the stored row.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = (myRepository.Message);
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = SBPUTIL.util.GetException(ex);
				response.Message = string.Format($"更新{id}失敗");

				//Log

				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}

			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		/// <summary>
		/// Partial update: loads the current record, applies the Delta, updates and saves it, then
		/// reads it again so the response shows the stored state.
		/// </summary>
		[HttpPatch]
		public async Task<SingleModelResponse<zip_file_pwdViewModel>> PatchAsync(int id, Delta<zip_file_pwdViewModel> entity)
		{
			string action = "PatchAsync";

			loginUserName = GetLoginUserName();
			WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

			var response = new SingleModelResponse<zip_file_pwdViewModel>
			{
				Controller = Controller,
				Action = action
			};

			var filter = PredicateBuilder.New<zip_file_pwdViewModel>(true);
			filter = filter.And(p => (p.zip_seq == id));
			// Declared outside the try so that it stays null when the lookup finds nothing.
			zip_file_pwdViewModel re = null;
			//若有錯誤訊息
			try
			{
				//驗證登入使用者日期批次的權限
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format($"執行失敗");
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}

				re = await myRepository.SingleOrDefaultAsync(filter);

				if (re != null)
				{
					// Delta.Patch copies onto re only the properties present in the request body;
					// the rest keep their loaded values.
					entity.Patch(re);

					myRepository.Update(re);
					await myRepository.SaveAsync(string.Format($"更新{id}"));
				}
				else
				{
					// A missing record is turned into a repository error so that the shared check
					// below reports it. Message is not set here, so response.Message takes
					// whatever the repository already holds.
					myRepository.DidError = true;
					myRepository.ErrorMessage = "查無資料異常";
				}

				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = "";
					response.Message = myRepository.Message;
					// A second query with the same filter returns the record as saved, not the
					// patched in-memory copy.
					response.Model = await myRepository.SingleOrDefaultAsync(filter);
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = (myRepository.Message);
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = SBPUTIL.util.GetException(ex);
				response.Message = string.Format($"更新失敗");

				//Log
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}

			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		/// <summary>
		/// Adds the record from the request body; unlike UpdateAsync, no key is taken from the
		/// route.
		/// </summary>
		[HttpPost]
		public async Task<SingleModelResponse<zip_file_pwdViewModel>> InsertAsync(zip_file_pwdViewModel entity)
		{
			string action = "InsertAsync";

			loginUserName = GetLoginUserName();
			WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

			var response = new SingleModelResponse<zip_file_pwdViewModel>
			{
				Controller = Controller,
				Action = action
			};

			//若有錯誤訊息
			try
			{
				//驗證登入使用者日期批次的權限
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format($"執行失敗");
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				// A null body, such as one the framework could not bind, is recorded as a
				// repository error instead of throwing.
				if (entity != null)
				{
					myRepository.Insert(entity);
					// The save label is formatted before SaveAsync runs, so it holds the zip_seq
					// value the entity has at that moment.
					await myRepository.SaveAsync(string.Format("新增{0}", entity.zip_seq));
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
					// The response returns the same entity object that was passed to Insert.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = (myRepository.Message);
					//Log

					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = SBPUTIL.util.GetException(ex);
				response.Message = string.Format($"新增失敗");

				//Log

				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}

			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		/// <summary>
		/// Deletes the record whose zip_seq equals id, after loading it by the same key filter used
		/// in GetAsync.
		/// </summary>
		[HttpDelete]
		public async Task<SingleModelResponse<zip_file_pwdViewModel>> DeleteAsync(int id)
		{
			string action = "DeleteAsync";

			loginUserName = GetLoginUserName();
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

			var response = new SingleModelResponse<zip_file_pwdViewModel>
			{
				Controller = Controller,
				Action = action
			};

			var filter = PredicateBuilder.New<zip_file_pwdViewModel>(true);
			filter = filter.And(p => (p.zip_seq == id));

			//若有錯誤訊息
			try
			{
				//驗證登入使用者日期批次的權限
				if (!Auth.CanEditBatch())
				{
					response.DidError = true;
					response.ErrorMessage = "無權限執行";
					response.Message = string.Format($"執行失敗");
					//Log
					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
				var entity = await myRepository.SingleOrDefaultAsync(filter);

				if (entity != null)
				{
					// The record is removed through the repository and then committed by SaveAsync
					// under the label "刪除{id}".
					await myRepository.DeleteAsync(entity);
					await myRepository.SaveAsync(string.Format($"刪除{id}"));
				}
				else
				{
					// A missing record counts as success: DidError stays false, Message becomes
					// "查無資料" and Model is null.
					myRepository.DidError = false;
					myRepository.Message = "查無資料";
				}


				if (!myRepository.DidError)
				{
					response.DidError = false;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = myRepository.Message;
					// On success the response carries the record as it was loaded before deletion.
					response.Model = entity;
				}
				else
				{
					response.DidError = true;
					response.ErrorMessage = myRepository.ErrorMessage;
					response.Message = (myRepository.Message);

					//Log

					WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
					myRepository.Close();
					return response;
				}
			}
			catch (Exception ex)
			{
				response.DidError = true;
				response.ErrorMessage = SBPUTIL.util.GetException(ex);
				response.Message = string.Format($"刪除失敗");

				//Log

				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}

			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}

		#region 查詢
		/// <summary>
		/// Synchronous action at a fixed route that returns the SQL text get_insert_sql builds for
		/// record zip_seq. It has no try/catch, so an exception from the repository is not turned
		/// into a DidError response here.
		/// </summary>
		[HttpGet]
		[Route("api/ZipFilePwd/get_insert_sql/{zip_seq}")]
		public SingleModelResponse<string> getInsertSQL(long zip_seq)
		{
			string action = "getInsertSQL";

			loginUserName = GetLoginUserName();
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

			var response = new SingleModelResponse<string>
			{
				Controller = Controller,
				Action = action
			};


			//若有錯誤訊息
			//驗證登入使用者日期批次的權限
			if (!Auth.CanBatch())
			{
				response.DidError = true;
				response.ErrorMessage = "無權限執行";
				response.Message = string.Format($"執行失敗");
				//Log
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}

			// The repository reports problems through DidError rather than through a null Model,
			// so the flag is checked next.
			response.Model = myRepository.get_insert_sql(zip_seq);

			//錯誤處理
			if (myRepository.DidError)
			{
				response.DidError = true;
				response.ErrorMessage = myRepository.ErrorMessage;
				response.Message = myRepository.Message;
				//Log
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

			// This is always true here because the error branch above returns; the block logs at
			// Warn level and closes the repository.
			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}
		#endregion

		#region 查詢
		/// <summary>
		/// Same flow as getInsertSQL but returns the text from get_update_sql; it also sits under
		/// CanBatch, so only read permission is checked.
		/// </summary>
		[HttpGet]
		[Route("api/ZipFilePwd/get_update_sql/{zip_seq}")]
		public SingleModelResponse<string> getUpdateSQL(long zip_seq)
		{
			string action = "getUpdateSQL";

			loginUserName = GetLoginUserName();
			myRepository = new ZipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

			var response = new SingleModelResponse<string>
			{
				Controller = Controller,
				Action = action
			};


			//若有錯誤訊息
			//驗證登入使用者日期批次的權限
			if (!Auth.CanBatch())
			{
				response.DidError = true;
				response.ErrorMessage = "無權限執行";
				response.Message = string.Format($"執行失敗");
				//Log
				WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
				return response;
			}

			// The returned string goes into Model unchanged; any message the repository set is
			// passed on in the success branch below.
			response.Model = myRepository.get_update_sql(zip_seq);

			//錯誤處理
			if (myRepository.DidError)
			{
				response.DidError = true;
				response.ErrorMessage = myRepository.ErrorMessage;
				response.Message = myRepository.Message;
				//Log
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

			if (!response.DidError)
			{
				//Log
				WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
				myRepository.Close();
			}
			return response;
		}

		#endregion
	}
}
