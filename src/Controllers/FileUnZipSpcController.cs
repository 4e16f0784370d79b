/*
 * Serves list, single-read, update, partial-update, insert and delete endpoints for records keyed
 * by the pair exec_file_seq and unzip_filename, plus two routes that return SQL text for one such
 * record. Each action first builds a fresh FileUnZipSpcRepository on the controller's shared
 * database context, tagged with the current user and the action's name. It then checks a
 * permission on Auth: CanBatch for reads and SQL text, CanEditBatch for writes. After each
 * repository call it reads the repository's DidError, ErrorMessage and Message, and copies them
 * into a ListModelResponse or SingleModelResponse. The CRUD actions catch exceptions and return
 * them as error text in that response object.
 */
using LinqKit;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// API命名規則標準
    /// 
    /// HTTP Verb   路徑                    Action  Route Name          說明
    /// GET         /api/DataSource         Get     DataSource.List     取得項目清單
    /// GET         /api/DataSource/5       Get     DataSource.Get      取得5號資料
    /// POST        /api/DataSource         Post    DataSource.Insert   新增資料
    /// PUT         /api/DataSource/5       Put     DataSource.Update   更新5號資料
    /// DELETE      /api/DataSource/5       Delete  DataSource.Delete   刪除5號資料
    /// </summary>
    [Authorize]
    public class FileUnZipSpcController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so the DidError and Message read later always
        /// belong to the current request's repository.
        /// </summary>
        private FileUnZipSpcRepository myRepository;
        /// <summary>
        /// Built once per controller instance and handed to every repository the actions create, so
        /// they all work through this one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the top of each action and passed to the repository
        /// alongside the action name.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed as the repository name to every FileUnZipSpcRepository this controller builds.
        /// </summary>
        private string repository_name = "FileUnZipSpc";

        public FileUnZipSpcController()
            : base()
        {
            // The context exists before any action runs, because each action wraps it in a new
            // repository.
            drarovioDbContext = new CommSBPEntities();
        }

        //列出清單+分頁
        [HttpGet]
        public async Task<ListModelResponse<file_unzip_spcViewModel>> GetListsAsync(long? exec_file_seq = null,
            string unzip_filename = "",string file_path = "", int pageSize = 0, int pageNumber = 0)
        {
            // The user name is read per call rather than in the constructor.
            loginUserName = GetLoginUserName();
            // The last argument names the calling action, so each repository instance is labelled
            // with the endpoint that built it.
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "GetListsAsync");
            var response = new ListModelResponse<file_unzip_spcViewModel>();
            try
            {
                // This check sits before any repository call, so a refused caller gets DidError
                // with no query run.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    return response;
                }
                // Paging values are echoed back unchanged, including the default 0 when the caller
                // omits them.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // The predicate starts as match-all (true), so each optional criterion below is
                // ANDed on; with no arguments every row qualifies. For example, exec_file_seq=5
                // with both strings empty yields only p.exec_file_seq == 5.
                var filter = PredicateBuilder.New<file_unzip_spcViewModel>(true);
                if (exec_file_seq != null)
                {
                    filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                }
                // A null or empty string means "no filter", so this endpoint cannot select rows
                // whose unzip_filename is empty.
                if (!string.IsNullOrEmpty(unzip_filename))
                {
                    filter = filter.And(p => p.unzip_filename == unzip_filename);
                }
                if (!string.IsNullOrEmpty(file_path))
                {
                    filter = filter.And(p => p.file_path == file_path);
                }

                // The repository applies the paging values and the combined predicate.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);

                // The repository reports failure through DidError instead of throwing, so it is
                // checked before Model or the row total is used.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // TotalRows comes from the repository, while PageRows counts only the rows
                // returned in Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The row total, not the page count, decides between the record-count message and
                // the no-data message.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                }
                else
                {
                    response.Message = $"查詢無資料";
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try becomes DidError, with the exception text taken
                // from util.GetException.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"查詢失敗";
            }
            return response;
        }

        //取得單一資料
        [HttpGet]
        public async Task<SingleModelResponse<file_unzip_spcViewModel>> GetAsync(long exec_file_seq, string unzip_filename)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "GetAsync");
            var response = new SingleModelResponse<file_unzip_spcViewModel>();

            //filter contition
            var filter = PredicateBuilder.New<file_unzip_spcViewModel>(true);
            // Both key parts are always applied. A call with exec_file_seq=5 and unzip_filename
            // "a.txt" matches only a row with both values.
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.unzip_filename == unzip_filename);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    return response;
                }

                // The response Model is whatever single row the repository finds for the two-part
                // key.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                // GetTotalRows after this single lookup picks the message. A found row gives
                // "查詢成功"; otherwise the message says no data and DidError stays false.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = $"查詢成功";
                }
                else
                {
                    response.Message = $"查詢無資料";
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"查詢失敗";
            }
            return response;
        }

        //更新資料
        [HttpPut]
        public async Task<SingleModelResponse<file_unzip_spcViewModel>> UpdateAsync(long exec_file_seq, string unzip_filename, file_unzip_spcViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "UpdateAsync");

            // The key values from the route overwrite those in the body, so the row that gets
            // updated is the one named in the URL.
            entity.exec_file_seq = exec_file_seq;
            entity.unzip_filename = unzip_filename;

            var response = new SingleModelResponse<file_unzip_spcViewModel>();
            try
            {
                // Writes need CanEditBatch, a separate permission from the CanBatch check used by
                // reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    return response;
                }
                // The entity is marked for update before SaveAsync commits it. The save label
                // embeds both key parts, e.g. "更新5-a.txt".
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{exec_file_seq}-{unzip_filename}");

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as it was sent, not a copy re-read from
                    // storage.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"更新{exec_file_seq}-{unzip_filename}失敗";
            }
            return response;
        }

        //部分更新資料
        [HttpPatch]
        public async Task<SingleModelResponse<file_unzip_spcViewModel>> PatchAsync(long exec_file_seq, string unzip_filename, Delta<file_unzip_spcViewModel> entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "PatchAsync");

            var response = new SingleModelResponse<file_unzip_spcViewModel>();

            var filter = PredicateBuilder.New<file_unzip_spcViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.unzip_filename == unzip_filename);

            file_unzip_spcViewModel dbEntity = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    return response;
                }
                // The current row is loaded first, so the patch changes only the fields the caller
                // sent.
                dbEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (dbEntity != null)
                {
                    // Delta.Patch copies onto dbEntity only the properties present in the request
                    // body, leaving the other loaded values in place.
                    entity.Patch(dbEntity);
                    myRepository.Update(dbEntity);
                    await myRepository.SaveAsync($"更新{exec_file_seq}-{unzip_filename}");
                }
                else
                {
                    // A missing row is recorded on the repository so the shared branch below
                    // reports it as an error.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the row is read again, so the response shows its
                    // stored state.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"更新失敗";
            }
            return response;
        }

        //新增資料
        [HttpPost]
        public async Task<SingleModelResponse<file_unzip_spcViewModel>> InsertAsync(file_unzip_spcViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "InsertAsync");
            var response = new SingleModelResponse<file_unzip_spcViewModel>();
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    return response;
                }

                // A null body is not passed to the repository; it is flagged as an error through
                // the repository's DidError.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save label carries only exec_file_seq, e.g. "新增5", not the file name.
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}");
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = @"查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the posted entity.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"新增失敗";
            }
            return response;
        }

        //刪除資料
        [HttpDelete]
        public async Task<SingleModelResponse<file_unzip_spcViewModel>> DeleteAsync(long exec_file_seq, string unzip_filename)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "DeleteAsync");
            var response = new SingleModelResponse<file_unzip_spcViewModel>();

            //filter contition
            var filter = PredicateBuilder.New<file_unzip_spcViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.unzip_filename == unzip_filename);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = $"執行失敗";
                    return response;
                }

                // The row must be found before it can be deleted, because DeleteAsync takes the
                // loaded entity.
                file_unzip_spcViewModel dbEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (dbEntity != null)
                {
                    await myRepository.DeleteAsync(dbEntity);
                    await myRepository.SaveAsync($"刪除{exec_file_seq}-{unzip_filename}");
                }
                else
                {
                    // A missing row is not treated as an error. The call reports success with the
                    // message "查無資料" and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response carries the entity as loaded before deletion.
                    response.Model = dbEntity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = $"刪除失敗";
            }
            return response;
        }

        #region RPC Function

        /// <summary>
        /// Uses an explicit attribute route with the same two-part key as the CRUD actions. Unlike
        /// them, it has no try/catch, so exceptions from the repository are not turned into
        /// response fields.
        /// </summary>
        [HttpGet]
        [Route("api/tb_file_unzip_set/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string unzip_filename)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "getInsertSQLAsync");
            var response = new SingleModelResponse<string>();
            // Producing SQL text needs only the read permission CanBatch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                return response;
            }
            // The Model is the string the repository builds for the record keyed by exec_file_seq
            // and unzip_filename.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, unzip_filename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
            }
            else
            {
                // Even on success the repository's Message is passed through, while ErrorMessage
                // is cleared.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            return response;
        }

        /// <summary>
        /// Mirrors getInsertSQLAsync, but calls Get_update_sqlAsync and uses its own route. It has
        /// the same CanBatch check and no try/catch.
        /// </summary>
        [HttpGet]
        [Route("api/tb_file_unzip_set/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, string unzip_filename)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileUnZipSpcRepository(drarovioDbContext, loginUserName, repository_name, "getUpdateSQLAsync");
            var response = new SingleModelResponse<string>();
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = $"執行失敗";
                return response;
            }
            // The returned string becomes Model unchanged, and the repository's error state is
            // read after the call.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, unzip_filename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            return response;
        }

        #endregion RPC Function
    }
}
