/*
 * Exposes a Web API controller for listing, reading, creating, updating, patching and deleting
 * zip-list records, and for fetching generated SQL text and the largest zip sequence. Each action
 * builds a new FileZipListRepository on the shared context with the current user name, checks
 * rights through Auth, then calls the repository. It copies the repository's DidError,
 * ErrorMessage and Message into a response envelope. Read actions need Auth.CanBatch and write
 * actions need Auth.CanEditBatch. When Auth.IsOwner is true, lookups add a creator filter so the
 * user reaches only their own rows. Most paths log the outcome through WriteNLog and call Close
 * before returning.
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
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated before any action runs; the finer batch and edit rights are
    /// checked inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileZipListController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action and closed on that action's exit paths, so no
        /// repository is carried from one action to the next.
        /// </summary>
        private FileZipListRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set at the top of each action. The owner filter lambdas read it when the query is
        /// evaluated, so it must be assigned before the repository runs them.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository constructor together with the action name.
        /// </summary>
        private string repository_name = "FileZipList";
        /// <summary>
        /// Copied into each response's Controller property and used as the controller label in
        /// every WriteNLog call.
        /// </summary>
        private string Controller = "FileZipList";
        public FileZipListController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// The filters are AND-ed onto an always-true predicate, so with no exec_group, no keyword
        /// and a non-owner caller every row matches. Paging values and order_type go to the
        /// repository unchanged, and the response echoes pageSize and pageNumber.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_zip_listViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string APINAME = "GetListsAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);
            var response = new ListModelResponse<file_zip_listViewModel>();
            response.Controller = Controller;
            response.Action = APINAME;
            try
            {
                // The rights check comes first, so a caller without batch rights gets a DidError
                // response and the query never runs.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error,Controller, APINAME, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // PredicateBuilder.New with true starts from a predicate that matches everything,
                // so each And call narrows the result and skipped filters have no effect.
                var predicate = PredicateBuilder.New<file_zip_listViewModel>(true);

                // Owner-role callers see only rows whose creator equals their login name; other
                // callers are not limited by creator.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                if (!string.IsNullOrEmpty(exec_group))
                {
                    predicate = predicate.And(p => p.exec_group == exec_group);
                }

                // The keyword matches either an exact zip_seq or a substring of zip_filename or
                // exec_group. For example, "125" matches zip_seq 125 or any name containing "125".
                if (!string.IsNullOrEmpty(keyword))
                {
                    long zip_seq = 0;
                    // If TryParse fails, zip_seq stays 0. A text keyword such as "daily" then
                    // matches rows with zip_seq 0 as well as name and group substrings.
                    long.TryParse(keyword, out zip_seq);
                    predicate = predicate
                        .And(p => p.zip_seq == zip_seq || p.zip_filename.Contains(keyword) || p.exec_group.Contains(keyword));
                }
                // The repository reports failure through its DidError flag, not by throwing, so
                // the flag is checked right after the await.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the whole filter, while PageRows counts
                // only the rows returned in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // With rows found, the message reads, for example, "Total of records: 45,current
                // of records:20" when 20 of 45 rows come back.
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢無資料");
                }
                else
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }

            }
            catch (Exception ex)
            {
                // The catch block closes the repository itself, and the DidError check below then
                // returns early, so Close is not called a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError)
                return response;

            // Successful calls are logged at Warn level with the full serialized response;
            // failures take the Error branches above.
            WriteNLog(nlog_type.Warn, Controller, APINAME , JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Looks up one row by zip_seq, limited to the caller's own rows when the caller is an
        /// owner. A row that is missing or not visible leaves Model null.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_zip_listViewModel>> GetAsync(int id)
        {
            string APINAME = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);
            var response = new SingleModelResponse<file_zip_listViewModel>();
            response.Controller = Controller;
            response.Action = APINAME;
            // The filter is built before the rights check. It only needs loginUserName, which was
            // assigned just above.
            var filter = PredicateBuilder.New<file_zip_listViewModel>(true);

            filter = filter.And(p => p.zip_seq == id);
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
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = string.Format("查詢成功");
                // The message starts as success and is changed to "no data" only when the
                // repository's row count is zero or less after the lookup.
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError)
                return response;

            WriteNLog(nlog_type.Warn, Controller, APINAME , JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Replaces a whole row with the request body. The route id decides which row is written.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_zip_listViewModel>> UpdateAsync(int id, file_zip_listViewModel entity)
        {
            string APINAME = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before any rights check, so rejected
            // requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, APINAME, JsonConvert.SerializeObject(entity));
            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);
            var response = new SingleModelResponse<file_zip_listViewModel>();
            response.Controller = Controller;
            response.Action = APINAME;
            // Overwriting zip_seq with the route id means a different zip_seq in the body cannot
            // send the update to another row.
            entity.zip_seq = id;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // For owners, a separate lookup with both id and creator must find the row before
                // Update runs. Otherwise the call fails with the same no-permission message as the
                // rights check.
                if (Auth.IsOwner())
                {
                    var filter = PredicateBuilder.New<file_zip_listViewModel>(true);
                    filter = filter.And(p => p.zip_seq == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(filter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "無權限執行";
                        response.Message = string.Format("執行失敗");
                        WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // Update only stages the change; SaveAsync writes it, and its string labels the
                // save with the row id.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    // The returned Model is the request entity with its zip_seq set from the
                    // route. It is not reread from storage.
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);

                WriteNLog(nlog_type.Error, Controller, APINAME , JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError)
                return response;

            WriteNLog(nlog_type.Warn, Controller, APINAME , JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Applies a partial update. Only the properties present in the Delta are copied onto the
        /// stored row.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_zip_listViewModel>> PatchAsync(int id, Delta<file_zip_listViewModel> entity)
        {
            string APINAME = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, APINAME, JsonConvert.SerializeObject(entity));
            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);
            var response = new SingleModelResponse<file_zip_listViewModel>();
            response.Controller = Controller;
            response.Action = APINAME;
            // Both the load and the final reread use this filter, so owners can only patch their
            // own rows.
            var filter = PredicateBuilder.New<file_zip_listViewModel>(true);

            filter = filter.And(p => p.zip_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            file_zip_listViewModel item = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first because Delta.Patch needs an existing instance to copy
                // the changed properties onto.
                item = await myRepository.SingleOrDefaultAsync(filter);
                if (item != null)
                {
                    // Patch copies only the fields set in the request onto item, and fields not
                    // sent keep their stored values.
                    entity.Patch(item);
                    myRepository.Update(item);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing or not-visible row is turned into a repository error, so the
                    // shared branch below reports DidError.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is queried again after saving, so the response reflects what was
                    // stored, not the Delta.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError)
                return response;

            WriteNLog(nlog_type.Warn, Controller, APINAME , JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Adds a new row from the request body and returns that same entity object as the Model.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_zip_listViewModel>> InsertAsync(file_zip_listViewModel entity)
        {
            string APINAME = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, APINAME, JsonConvert.SerializeObject(entity));
            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);
            var response = new SingleModelResponse<file_zip_listViewModel>();
            response.Controller = Controller;
            response.Action = APINAME;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body, for example one that could not be bound, does not throw. It sets a
                // repository error that the branch below turns into a failed response.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save label uses the zip_seq found on the entity when SaveAsync is
                    // called.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.zip_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError)
                return response;

            WriteNLog(nlog_type.Warn, Controller, APINAME , JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Deletes the row matching id, and the creator as well for owners. The deleted item is
        /// returned as the Model.
        /// </summary>
        [HttpDelete()]
        public async Task<SingleModelResponse<file_zip_listViewModel>> DeleteAsync(int id)
        {
            string APINAME = "DeleteAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);
            var response = new SingleModelResponse<file_zip_listViewModel>();
            response.Controller = Controller;
            response.Action = APINAME;
            var filter = PredicateBuilder.New<file_zip_listViewModel>(true);

            filter = filter.And(p => p.zip_seq == id);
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
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first so it can be passed to DeleteAsync. A row the owner
                // filter hides is treated the same as a missing one.
                var item = await myRepository.SingleOrDefaultAsync(filter);
                if (item != null)
                {
                    await myRepository.DeleteAsync(item);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is not an error here: DidError stays false, the message says
                    // no data, and Model ends up null. PatchAsync treats the same case as an
                    // error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the Model holds the entity loaded before deletion.
                    response.Model = item;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError)
                return response;

            WriteNLog(nlog_type.Warn, Controller, APINAME , JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Returns SQL text that the repository builds for the given zip_seq, wrapped in a string
        /// response. Unlike the CRUD actions, it uses no owner filter.
        /// </summary>
        [HttpGet]
        [Route("api/FileZipList/get_insert_sql/{zip_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(int zip_seq)
        {
            string APINAME = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = APINAME;

            // This action has no try block, so an exception from the repository call reaches the
            // Web API pipeline and is not turned into a DidError response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository fills DidError and Message itself, so the flag is read right after
            // the call.
            response.Model =   await myRepository.Get_insert_sqlAsync(zip_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // Error paths have already closed the repository, so only the success path closes it
            // below.
            if (response.DidError)
                return response;

            WriteNLog(nlog_type.Warn, Controller, APINAME , JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Mirrors getInsertSQLAsync but asks the repository for update SQL text. It uses the same
        /// batch-rights check and the same error handling without a try block.
        /// </summary>
        [HttpGet]
        [Route("api/FileZipList/get_update_sql/{zip_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(int zip_seq)
        {
            string APINAME = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();

            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, APINAME);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = APINAME;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Model holds the generated text. On failure it holds whatever value the repository
            // returned.
            response.Model = await myRepository.Get_update_sqlAsync(zip_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, APINAME,  JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if (response.DidError)
                return response;

            WriteNLog(nlog_type.Warn, Controller, APINAME, JsonConvert.SerializeObject(response));
            myRepository.Close();
            return response;
        }

        /// <summary>
        /// Returns the largest zip sequence the repository finds for exec_group, under the route
        /// name get_max_zip_seq. Unlike the other actions, it does not set Controller or Action on
        /// the response and does not write any log.
        /// </summary>
        [HttpGet]
        [Route("api/FileZipList/get_max_zip_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(string exec_group)
        {
            loginUserName = GetLoginUserName();

            // The action label passed to the repository is the route's name, not the method name.
            myRepository = new FileZipListRepository(sbpDbContext, loginUserName, repository_name, "get_max_zip_seq");

            var response = new SingleModelResponse<long>();

            // A caller without batch rights gets a failed response with Model left at 0, and the
            // repository is not queried.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            response.Model = await myRepository.Get_max_zip_seq(exec_group);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message carry the repository's ErrorMessage.
                // The other actions copy the repository's Message instead.
                response.Message = myRepository.ErrorMessage;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            // This action ends without calling Close on the repository, unlike the other actions'
            // exit paths.
            return response;
        }
    }
}
