/*
 * Serves HTTP endpoints that list, read, insert, update, patch and delete file_import_before
 * records, and that return generated insert or update SQL text and a maximum exec sequence, by
 * delegating to FileImportBeforeRepository. Each action reads the login user name, builds a new
 * repository over the controller's shared CommSBPEntities context, checks a permission through
 * Auth, calls the repository, then copies the repository's DidError, ErrorMessage and Message into
 * a response envelope. Reads require Auth.CanBatch and writes require Auth.CanEditBatch. Caught
 * failures come back inside the envelope with DidError set, not as a separate error result.
 */
using SBPBatchSettingData.Repository;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using LinqKit;
using System.Net.Http;
using System.Threading.Tasks;
using SBPUTIL;
using System.Web.Http.OData;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API's AuthorizeAttribute turns away unauthenticated requests before any action runs; the
    /// Auth checks inside each action add a per-operation permission on top of that.
    /// </summary>
    [AuthorizeAttribute]
    public class FileImportBeforeController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, with that action's name, so it refers to the
        /// repository for the request being handled; its DidError, ErrorMessage and Message
        /// properties are how each action learns whether a repository call failed.
        /// </summary>
        private FileImportBeforeRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository the actions build, so all
        /// repository work done by one controller instance shares this context.
        /// </summary>
        private CommSBPEntities sbpDbContext = null;
        /// <summary>
        /// Overwritten by GetLoginUserName at the start of each action and then passed into the
        /// repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository as its name; it holds the same text as Controller but the two
        /// are used separately.
        /// </summary>
        private string repository_name = "FileImportBefore";
        /// <summary>
        /// Stamped into each response envelope's Controller property and into every log entry, next
        /// to the per-action name.
        /// </summary>
        private string Controller = "FileImportBefore";

        public FileImportBeforeController()
        {
            sbpDbContext = new CommSBPEntities();

        }

        // GET api/FileImportBefore
        [HttpGet]
        public async Task<ListModelResponse<file_import_beforeViewModel>> GetListsAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = false)
        {
            // The action name goes both to the repository and to each log call, so log entries can
            // be traced to this endpoint.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_import_beforeViewModel> response = new ListModelResponse<file_import_beforeViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            // Each exit path of this method closes the repository once: early returns close it
            // themselves, the catch closes it, and the block after the try closes it only when no
            // error was recorded.
            try
            {
                //權限判斷
                if (!Auth.CanBatch())
                {
                    // When the caller lacks batch permission, the response carries a fixed
                    // permission-denied message and no model, and nothing is queried.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back as given and passed unchanged to QueryAsync; how
                // zero is treated is up to the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // With LinqKit, a predicate started by New(true) is only a seed; the first And or
                // Or replaces it, so filter begins as the first equality below and subfilter
                // begins as the first Contains test.
                var filter = PredicateBuilder.New<file_import_beforeViewModel>(true);
                var subfilter = PredicateBuilder.New<file_import_beforeViewModel>(true);

                // The five parameters together pick one group of rows, and every row returned must
                // match all five exactly.
                filter = filter.And(p => p.exec_file_seq == exec_file_seq);
                filter = filter.And(p => p.schemaname == schemaname);
                filter = filter.And(p => p.tablename == tablename);
                filter = filter.And(p => p.db_conn_id == db_conn_id);
                filter = filter.And(p => p.parameter_column_group == parameter_column_group);

                // The keyword narrows the group further: subfilter ORs three Contains tests and is
                // then ANDed onto filter. For keyword "abc", a row passes if program_no,
                // program_desc or sql_statement contains "abc" and the five keys match. A null or
                // empty keyword skips this, so the whole group is returned.
                if (!string.IsNullOrEmpty(keyword))
                {
                    subfilter = subfilter.Or(p => p.program_no.Contains(keyword));
                    subfilter = subfilter.Or(p => p.program_desc.Contains(keyword));
                    subfilter = subfilter.Or(p => p.sql_statement.Contains(keyword));
                    filter = filter.And(subfilter);
                }

                // QueryAsync applies the filter, the paging values and order_type; the total row
                // count is read from the repository afterwards through GetTotalRows.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // The repository can signal failure through DidError without throwing, so this
                // check is needed even though the await completed normally.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count across all matching rows, while PageRows
                // counts only the rows returned. For example, 25 matching rows with 10 returned
                // gives "Total of records: 25,current of records:10". A total of zero produces the
                // no-data text instead.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");

            }
            catch (Exception exp)
            {
                // util.GetException turns the exception into the error text; setting DidError here
                // makes the block after the catch skip its own Close.
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            // Only successful responses reach this logging, which records the full serialized
            // envelope, including the returned model, at Warn level.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // GET api/FileImportBefore/5
        [HttpGet]
        public async Task<SingleModelResponse<file_import_beforeViewModel>> GetAsync(long id)
        {
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_beforeViewModel> response = new SingleModelResponse<file_import_beforeViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            // The lookup key is import_sql_seq, the same key that UpdateAsync, PatchAsync and
            // DeleteAsync act on.
            var filter = PredicateBuilder.New<file_import_beforeViewModel>(true);
            filter = filter.And(p => p.import_sql_seq == id);

            try
            {
                //權限判斷
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Whether a row counts as found is decided below from the repository's total row
                // count, not from whether Model was filled.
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

                // On success ErrorMessage is cleared, and the message names the requested id, with
                // one text when rows are counted and another for no data.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}成功", id);
                else
                    response.Message = string.Format("查詢{0}無資料", id);


            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }


            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [HttpPut]
        // PUT api/FileImportBefore/5
        public async Task<SingleModelResponse<file_import_beforeViewModel>> UpdateAsync(long id, file_import_beforeViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the permission check, so every
            // attempted update is recorded, even a refused one.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_beforeViewModel> response = new SingleModelResponse<file_import_beforeViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            // The route id overwrites any import_sql_seq in the body, so the update targets the
            // row named in the URL whatever key the client sent.
            entity.import_sql_seq = id;

            try
            {
                //權限判斷
               if (!Auth.CanEditBatch())
                {
                    // Writes require CanEditBatch, a separate permission from the CanBatch check
                    // used by the read actions.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SaveAsync receives a description that names the id; a failure from Update or
                // SaveAsync is then read from DidError.
                myRepository.Update(entity);
               
                await myRepository.SaveAsync(string.Format("更新{0}",id));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response echoes the entity as it was sent, with the route id
                    // applied, rather than re-reading the stored row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }

        [HttpPatch]
        public async Task<SingleModelResponse<file_import_beforeViewModel>> PatchAsync(long id, Delta<file_import_beforeViewModel> entity)
        {
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is logged as received, before the stored row is loaded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_beforeViewModel> response = new SingleModelResponse<file_import_beforeViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            var filter = PredicateBuilder.New<file_import_beforeViewModel>(true);
            filter = filter.And(p => p.import_sql_seq == id);

            file_import_beforeViewModel item = null;

            try
            {
                //權限判斷
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                item = await myRepository.SingleOrDefaultAsync(filter);

                if (item != null)
                {
                    // Patching starts from the stored row: Delta.Patch copies onto item only the
                    // properties the client supplied, so any field left out keeps its stored value
                    // before the whole item goes to Update.
                    entity.Patch(item);
                    myRepository.Update(item);

                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is turned into an error by setting the repository's flags
                    // directly, so the shared error branch below reports it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
                // After saving, the row is read again with the same id filter, so the response
                // shows the stored state rather than the in-memory patched object.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;

        }

        // POST api/FileImportBefore
        [HttpPost]
        public async Task<SingleModelResponse<file_import_beforeViewModel>> InsertAsync(file_import_beforeViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The posted entity is logged before the permission check, in the same way as
            // UpdateAsync.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_beforeViewModel> response = new SingleModelResponse<file_import_beforeViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            try
            {
                //權限判斷
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body skips the insert and is reported as an error through the
                // repository's flags, which reuses the error branch below.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description uses entity.import_sql_seq as it stands after
                    // InsertAsync has run.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.import_sql_seq));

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
                    // The returned model is the same entity object that was passed to InsertAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [HttpDelete]
        // DELETE api/FileImportBefore/5
        public async Task<SingleModelResponse<file_import_beforeViewModel>> DeleteAsync(long id)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_import_beforeViewModel> response = new SingleModelResponse<file_import_beforeViewModel>()
            {
                Controller = Controller,
                Action = action
            };

            var filter = PredicateBuilder.New<file_import_beforeViewModel>(true);
            filter = filter.And(p => p.import_sql_seq == id);

            try
            {
                //權限判斷
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first so it can be handed to DeleteAsync and then returned as
                // the response model.
                var item = await myRepository.SingleOrDefaultAsync(filter);
                if (item != null)
                {
                    await myRepository.DeleteAsync(item);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is not treated as an error here: DidError stays false and the
                    // message reports no data, so the response succeeds with a null Model.
                    // PatchAsync, by contrast, treats a missing row as a failure.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = item;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                
            }
            catch (Exception exp)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(exp);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns SQL text that the repository builds for one import_sql_seq, not a record, so the
        /// envelope's Model is a string.
        /// </summary>
        [Route("api/FileImportBefore/get_insert_sql/{import_sql_seq}")]
        [HttpGet]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long import_sql_seq)
        {
            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>()
            {
                Controller = Controller,
                Action = action
            };

            //權限判斷
            if (!Auth.CanBatch())
            {
                // Reading generated SQL needs only the batch read permission, not the edit
                // permission.
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The repository supplies the SQL string and, through DidError and Message, the
            // outcome; both branches below copy its Message into the response.
            response.Model = await myRepository.Get_insert_sqlAsync(import_sql_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // The error path closes the repository here and the success path closes it in the
                // block below, so it is closed once either way.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Follows the same flow as getInsertSQLAsync but returns the update SQL that the
        /// repository builds for the given import_sql_seq.
        /// </summary>
        [Route("api/FileImportBefore/get_update_sql/{import_sql_seq}")]
        [HttpGet]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long import_sql_seq)
        {
            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>()
            {
                Controller = Controller,
                Action = action
            };

            //權限判斷
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            response.Model = await myRepository.Get_update_sqlAsync(import_sql_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns, as a long in Model, the highest exec sequence the repository finds for the
        /// group named by the same five keys GetListsAsync filters on.
        /// </summary>
        [Route("api/FileImportBefore/get_max_exec_seq")]
        [HttpGet]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group)
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileImportBeforeRepository(sbpDbContext, loginUserName, repository_name, "get_max_exec_seq");
            SingleModelResponse<long> response = new SingleModelResponse<long>();

            //權限判斷
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            // The five keys are passed straight through; this action applies no keyword or paging.
            response.Model = await myRepository.Get_max_exec_seq(exec_file_seq, schemaname, tablename, db_conn_id, parameter_column_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message carry the repository's error text, so a
                // client that reads only Message still sees the cause.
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
