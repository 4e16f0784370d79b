/*
 * Exposes HTTP endpoints that list, read, replace, patch, insert and delete forsViewModel records
 * through ForsRepository. Each action returns a response object that carries DidError,
 * ErrorMessage and Message rather than throwing. Every action follows the same steps: read the
 * login name, build a new repository from the shared db context and the action name, check a
 * permission gate, run the repository call, copy the repository's error state into the response,
 * log it, and close the repository. Reads need Auth.CanBatch() and writes need
 * Auth.CanEditBatch(). When Auth.IsOwner() holds, the lookups in the list, get, update, patch and
 * delete actions only match rows whose creator is the caller.
 */
using LinqKit;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The class-level Authorize attribute rejects unauthenticated calls before any action runs, so
    /// GetLoginUserName is only reached for authenticated requests.
    /// </summary>
    [Authorize]
    public class ForsController : TableSetController
    {
        /// <summary>
        /// Each action replaces this with a new repository that carries that action's name. The
        /// action then closes it before it returns.
        /// </summary>
        private ForsRepository myRepository;

        /// <summary>
        /// Created once per controller instance in the constructor. Every repository built by this
        /// instance's actions is handed this same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;

        /// <summary>
        /// Refreshed at the start of every action. The owner filters capture it in their lambdas,
        /// so it must be set before any predicate that uses it is built.
        /// </summary>
        private string loginUserName;
        private string repository_name = "Fors";

        /// <summary>
        /// Copied into each response's Controller field and each log call. It has the same value as
        /// repository_name but serves a different use.
        /// </summary>
        private string Controller = "Fors";
        public ForsController() : base()
        {
            sbpDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// Search keys on the keyword. A keyword of the form "schema.table" filters on those two
        /// parts separately. Any other non-empty keyword is matched against many text columns at
        /// once. An empty keyword adds no filter, so all rows visible to the caller are returned.
        /// Paging and sort direction are handed unchanged to the repository.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<forsViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ForsRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<forsViewModel> response = new ListModelResponse<forsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Failing the read permission check returns the error right away, and the
                // repository is closed on this path because the shared exit block at the end is
                // skipped when DidError is set.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                // The request's paging values are echoed back in the response whether or not the
                // query returns any rows.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // A LinqKit starter with a true default matches every row until clauses are added,
                // so an empty keyword and a non-owner caller give an unfiltered query.
                ExpressionStarter<forsViewModel> predicate = PredicateBuilder.New<forsViewModel>(true);
                string schemaname = "";
                string tablename = "";

                // This collects the broad keyword alternatives separately so they can be OR-ed
                // together and then AND-ed as one group onto the main predicate. The first Or
                // replaces the starter's true default, which keeps the group from matching
                // everything.
                ExpressionStarter<forsViewModel> p2 = PredicateBuilder.New<forsViewModel>(true);

                // Owners only see their own rows. This clause is ANDed with every keyword clause
                // below, so a keyword search never reaches other creators' records.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // Split on every dot. For example, "dbo.orders" yields two parts, while
                    // "a.b.c" yields three and leaves schemaname and tablename empty.
                    string[] kwords = keyword.Split('.');

                    // Only exactly two parts count as schema and table. Example: "dbo." gives
                    // schema "dbo" and an empty table, and ".orders" gives an empty schema and
                    // table "orders".
                    if (kwords.Length == 2)
                    {
                        schemaname = kwords[0];
                        tablename = kwords[1];
                    }

                    // The schema part must match either the target schema or the source schema
                    // exactly. With "dbo.orders", a row qualifies if schemaname or src_schema
                    // equals "dbo".
                    if (!string.IsNullOrEmpty(schemaname))
                    {
                        predicate = predicate.And(p => p.schemaname == schemaname || p.src_schema == schemaname);
                    }

                    // Table matching is asymmetric: the target table name only has to contain the
                    // part, while the source table name must equal it. With "dbo.orders",
                    // tablename "orders_hist" matches, but src_tablename "orders_hist" does not.
                    if (!string.IsNullOrEmpty(tablename))
                    {
                        predicate = predicate.And(p => p.tablename.Contains(tablename) || p.src_tablename == tablename);
                    }

                    // The broad search runs whenever no schema part was found. This covers plain
                    // words, "a.b.c", and ".orders". In the ".orders" case, the table filter above
                    // and this group both apply, and the group is searched for the whole string
                    // ".orders".
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        // Schema columns are compared for equality with the whole keyword, while
                        // the name, SQL text, group and memo columns use substring matching.
                        p2 = p2.Or(p => p.src_schema == keyword);
                        p2 = p2.Or(p => p.src_tablename.Contains(keyword));
                        p2 = p2.Or(p => p.schemaname == keyword);
                        p2 = p2.Or(p => p.tablename.Contains(keyword));
                        p2 = p2.Or(p => p.sp_name.Contains(keyword));
                        p2 = p2.Or(p => p.date_sql_statement.Contains(keyword));
                        p2 = p2.Or(p => p.sql_statement.Contains(keyword));
                        p2 = p2.Or(p => p.exec_group.Contains(keyword));
                        p2 = p2.Or(p => p.memo.Contains(keyword));
                        // Adding the group with And means a row must satisfy the owner filter and
                        // at least one of the alternatives.
                        predicate = predicate.And(p2);
                    }
                }
                // The query runs against whatever predicate was built. If it fails, the repository
                // reports this through its DidError flag rather than an exception, so that flag is
                // checked next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                // TotalRows comes from the repository's count for the whole query, and PageRows is
                // the size of the returned page. For example, 45 matches with 20 on this page
                // gives "Total of records: 45,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // With zero total rows, the call still succeeds (DidError stays false), and only
                // the message changes to the no-data text.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {

                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception is turned into an error response here. The repository is closed in
                // this branch, and the closing block below is skipped because DidError is now
                // true.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            // This is the single success exit. Error paths inside the try close the repository
            // themselves and set DidError, so each path closes once.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return (response);
        }

        /// <summary>
        /// Fetches one record by exec_table_seq, limited to the caller's own records when the
        /// caller is an owner. A missing record is still a success: Model is left as returned by
        /// the repository and only the message differs.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<forsViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ForsRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forsViewModel> response = new SingleModelResponse<forsViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The id filter is built before the permission check. It is not used if the check
            // fails.
            ExpressionStarter<forsViewModel> predicate = PredicateBuilder.New<forsViewModel>(true);
            predicate = predicate.And(p => p.exec_table_seq == id);
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                // For an owner, another creator's record with this id is treated the same as a
                // missing one.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                // These are reset explicitly, so that a successful lookup always reports DidError
                // false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // The found or not-found message depends on the repository's GetTotalRows value
                // after SingleOrDefaultAsync, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {

                    response.Message = string.Format("查詢{0}無資料", id);
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return (response);
        }

        /// <summary>
        /// Replaces a whole record with the request body. The route id wins over any exec_table_seq
        /// in the body.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<forsViewModel>> UpdateAsync(long id, forsViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The request body is logged at Info level before the repository is created or
            // permissions are checked, so refused calls are logged too.
            this.WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new ForsRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forsViewModel> response = new SingleModelResponse<forsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // This overwrite happens before the try, so the id passed to Update is always the
            // route id.
            entity.exec_table_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                // Non-owners skip the lookup, leaving found true. Their update goes straight to
                // the repository without first checking that the row exists.
                bool found = true;
                if (Auth.IsOwner())
                {
                    ExpressionStarter<forsViewModel> filter = PredicateBuilder.New<forsViewModel>(true);
                    filter = filter.And(p => p.exec_table_seq == id);
                    filter = filter.And(p => p.creator == loginUserName);
                    // For an owner, the record must exist and belong to them. Otherwise the update
                    // is refused before anything is written.
                    found = await myRepository.SingleOrDefaultAsync(filter) != null;
                }
                if (found)
                {
                    // SaveAsync receives a message built from the id. The repository's Message and
                    // error state after the save are what get copied into the response below.
                    myRepository.Update(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // The refusal is recorded on the repository's error fields so that it flows
                    // through the same response-copy branch as a save failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the caller's entity with the route id applied. It is
                    // not re-read from the database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }

            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return (response);
        }

        /// <summary>
        /// Applies a partial update. Only the properties set in the Delta are copied onto the
        /// stored record, which is then saved and read back for the response.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<forsViewModel>> PatchAsync(long id, Delta<forsViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new ForsRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forsViewModel> response = new SingleModelResponse<forsViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same filter is used for the initial lookup and the re-read after saving. For
            // owners it also includes the creator check.
            ExpressionStarter<forsViewModel> filter = PredicateBuilder.New<forsViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            forsViewModel dbEntity = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // Unlike UpdateAsync, the record is always loaded first, because Delta.Patch needs
                // an existing object to copy changed properties onto.
                dbEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (dbEntity != null)
                {
                    // Properties absent from the request keep their stored values on dbEntity.
                    // dbEntity is the object passed to Update.
                    entity.Patch(dbEntity);
                    myRepository.Update(dbEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response model is queried again after the save instead of returning
                    // dbEntity, using the same filter as the lookup.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }

            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return (response);
        }

        /// <summary>
        /// Inserts one record. There is no owner narrowing here, and a null body is reported as an
        /// error instead of throwing.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<forsViewModel>> InsertAsync(forsViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new ForsRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forsViewModel> response = new SingleModelResponse<forsViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                // A body that cannot be bound arrives as null. In that case nothing is inserted.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message takes exec_table_seq from the entity as it stands after
                    // InsertAsync returns.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_table_seq));
                }
                else
                {
                    // Setting the repository's error fields makes the null-body case go through
                    // the normal error branch and its logging.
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
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }

            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return (response);
        }

        /// <summary>
        /// Deletes one record by exec_table_seq, limited to the caller's own records for owners. A
        /// missing record is reported as a success with a not-found message.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<forsViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new ForsRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forsViewModel> response = new SingleModelResponse<forsViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<forsViewModel> predicate = PredicateBuilder.New<forsViewModel>(true);
            predicate = predicate.And(p => p.exec_table_seq == id);
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();

                    return (response);
                }

                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                // The record is loaded first so that DeleteAsync receives an entity, and so that
                // an owner cannot delete another creator's row.
                var entity = await myRepository.SingleOrDefaultAsync(predicate);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Unlike update and patch, not finding the row is not an error here. DidError
                    // stays false and the response carries a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, the deleted entity, as loaded before deletion, is returned to
                    // the caller.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                    myRepository.Close();
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            // This closing block runs on successful deletes and on deletes of missing rows alike,
            // and logs both at Warn level.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            return (response);
        }
    }
}
