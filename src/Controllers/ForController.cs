/*
 * Serves Web API endpoints that list, read, update, patch, insert and delete forViewModel records.
 * Each action builds a new ForRepository on the controller's shared CommSBPEntities context. Each
 * action follows the same sequence: read the login user name, create the repository, start a
 * response tagged with the controller and action names, check permission through Auth, call the
 * repository, then copy the repository's DidError, ErrorMessage and Message into the response.
 * When Auth.IsOwner() is true, rows are narrowed to those whose creator equals the login user.
 * Error paths log and close the repository themselves, and the finally block logs and closes only
 * on success, so each path closes once.
 */
using NLog;
using Newtonsoft.Json;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LinqKit;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated requests reach these actions; the finer permission checks happen inside
    /// each action through Auth.
    /// </summary>
    [Authorize]
    public class ForController : TableSetController
    {
        /// <summary>
        /// Reassigned at the start of every action, so the error, close and logging code in that
        /// action always refers to the repository created for that call.
        /// </summary>
        private ForRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds, so all actions on one instance share this context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName() at the top of each action and read by the owner filters,
        /// which compare creator against it.
        /// </summary>
        private String loginUserName;
        private string repository_name = "For";
        /// <summary>
        /// Copied onto every response and passed to every log call as the controller name.
        /// </summary>
        private string Controller = "For";

        //建構式
        public ForController()
            : base()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<forViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0,bool order_type = true)
        {
            // Passed to the repository and stamped on the response and log entries so failures can
            // be traced to this action.
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ForRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<forViewModel> response = new ListModelResponse<forViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing and single reads need only CanBatch, while update, patch, insert and
                // delete need CanEditBatch. On denial the repository is closed here; DidError is
                // already true, so the finally block neither logs again nor closes a second time.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back unchanged, including the default 0, and the
                // repository decides what they mean.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //and
                var predicate = PredicateBuilder.New<forViewModel>(true);

                // Filled only when the keyword splits into exactly two parts on '.'; otherwise
                // both stay empty and the search falls through to the broad OR group.
                string schemaname = "";
                string tablename = "";

                //or
                var predicate_or = PredicateBuilder.New<forViewModel>(true);

                // Owner-scoped users see only their own rows; this condition is ANDed with every
                // keyword condition below.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // Example: "sales.orders" gives ["sales", "orders"]; "a.b.c" gives three
                    // parts, so neither name is set and the whole text is searched as one keyword.
                    string[] st = keyword.Split('.');

                    if (st.Length == 2)
                    {
                        schemaname = st[0];
                        tablename = st[1];
                    }

                    if (!string.IsNullOrEmpty(schemaname))
                    {
                        // The schema part matches the target schema or the source schema exactly.
                        predicate = predicate.And(p => p.schemaname == schemaname || p.src_schema == schemaname);
                    }

                    if (!string.IsNullOrEmpty(tablename))
                    {
                        // The table part is a substring match on the target table but an exact
                        // match on the source table. Example: "sales.ord" matches target table
                        // "orders" but not source table "orders".
                        predicate = predicate.And(p => p.tablename.Contains(tablename) || p.src_tablename == tablename);
                    }

                    // Runs whenever no schema was taken, including the ".orders" case: there
                    // tablename is "orders", so the table filter above applies and the whole
                    // ".orders" must also match one of the fields below.
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        // LinqKit's starter drops its initial true when the first Or is added, so
                        // this group is only the OR of the listed fields rather than true OR ...
                        predicate_or = predicate_or.Or(p => p.src_schema == keyword);
                        predicate_or = predicate_or.Or(p => p.src_tablename.Contains(keyword));

                        predicate_or = predicate_or.Or(p => p.schemaname == keyword);
                        predicate_or = predicate_or.Or(p => p.tablename.Contains(keyword));

                        predicate_or = predicate_or.Or(p => p.for_lastdata_sql_statement.Contains(keyword) );
                        predicate_or = predicate_or.Or(p => p.for_data_sql_statement.Contains(keyword));
                        predicate_or = predicate_or.Or(p => p.sql_statement.Contains(keyword));

                        predicate_or = predicate_or.Or(p => p.exec_group.Contains(keyword));
                        predicate_or = predicate_or.Or(p => p.memo.Contains(keyword));

                        //總和倆組條件
                        predicate = predicate.And(predicate_or);
                    }
                }

                // The combined predicate, paging values and order_type go to the repository. If no
                // keyword and no owner filter were added, the predicate stays true and matches
                // every row.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                // Repository failures are reported through its DidError flag rather than by
                // exceptions, so the flag must be checked before Model is used.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count of all matches, while PageRows counts only
                // the returned page. Example: 57 matches with a page of 20 give "Total of records:
                // 57,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A zero total gets a no-data message; the response still reports success.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception e)
            {
                // Any exception becomes an error response with the exception text. The repository
                // is closed here because the finally block skips closing once DidError is set.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            finally
            {
                // Only successful responses reach this log entry, written at Warn level, and this
                // close. Failed paths have already logged at Error level and closed.
                if (!response.DidError)
                {
                    WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }

            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<forViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ForRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forViewModel> response = new SingleModelResponse<forViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Built before the try so the key condition and the owner condition are both set
            // before the permission check runs.
            var filter = PredicateBuilder.New<forViewModel>(true);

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
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Returns null when no row matches the key and owner filter; that is not an error,
                // and DidError stays as the repository left it.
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

                // Clears any error state before the message is chosen, so a found row and a
                // missing row both come back as successful responses.
                response.DidError = false;
                response.ErrorMessage = "";

                // Chooses between the found and no-data messages from the repository's
                // GetTotalRows() after the single-row query, not from whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }

            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            finally
            {
                if (!response.DidError)
                {
                    WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }

            return response;
        }

        [HttpPut]
        public async Task<SingleModelResponse<forViewModel>> UpdateAsync(long id, forViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();

            #region Input Log
            // Logs the raw request body at Info level before the permission check, so denied
            // attempts are recorded with their input too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            #endregion

            myRepository = new SBPBatchSettingData.Repository.ForRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forViewModel> response = new SingleModelResponse<forViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any key sent in the body, so the row written is always the
            // one named in the URL.
            entity.exec_table_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // For owner-scoped users, a lookup on id and creator must find the row first.
                // Otherwise the repository's error flag is set by hand, and the update below is
                // skipped.
                if (Auth.IsOwner())
                {
                    var ownerFilter = PredicateBuilder.New<forViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_table_seq == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        myRepository.DidError = true;
                        myRepository.ErrorMessage = "查無資料異常";
                    }
                }

                // Both the owner check and a pre-existing repository error block the write.
                // SaveAsync runs only after Update, and its label is the id.
                if (!myRepository.DidError)
                {
                    myRepository.Update(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                // Checked again because SaveAsync can itself set DidError.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity, with its key set from the route,
                    // rather than re-reading the stored row.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            finally
            {

                if (!response.DidError)
                {
                    WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            return response;
        }

        [HttpPatch]
        public async Task<SingleModelResponse<forViewModel>> PatchAsync(long id, Delta<forViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();

            #region Input Log
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            #endregion

            myRepository = new SBPBatchSettingData.Repository.ForRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forViewModel> response = new SingleModelResponse<forViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same key and owner filter serves both to find the row to patch and to re-read it
            // after saving.
            var filter = PredicateBuilder.New<forViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);

            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            forViewModel t = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Loads the stored row so that only the fields present in the Delta change; every
                // other field keeps its stored value.
                t = await myRepository.SingleOrDefaultAsync(filter);

                if (t != null)
                {
                    // Delta.Patch copies only the properties the client sent onto the loaded row.
                    // The whole row is then passed to Update and saved.
                    entity.Patch(t);

                    myRepository.Update(t);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row, including one owned by someone else when owner-scoped, is
                    // turned into a repository error so the else branch below reports it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-queries with the same filter after saving, so the response shows the
                    // stored state rather than the in-memory patched object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            finally
            {
                if (!response.DidError)
                {
                    WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }

            return response;
        }

        [HttpPost]
        public async Task<SingleModelResponse<forViewModel>> InsertAsync(forViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();

            #region Input Log
            // Logs the incoming body before the permission check and before the null check below,
            // so a null body is logged as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            #endregion

            myRepository = new SBPBatchSettingData.Repository.ForRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forViewModel> response = new SingleModelResponse<forViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A null body never reaches the repository; it is reported through the repository
                // error flag so it takes the shared error branch.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save label reads exec_table_seq from the entity after InsertAsync, so it
                    // shows whatever value the entity holds at that point.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_table_seq));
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
                    // Returns the entity object that was passed to InsertAsync.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            finally
            {
                if (!response.DidError)
                {
                    WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }

            return response;
        }

        [HttpDelete]
        public async Task<SingleModelResponse<forViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.ForRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<forViewModel> response = new SingleModelResponse<forViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Owner-scoped users can delete only rows they created; anyone else's row looks the
            // same as a missing one.
            var filter = PredicateBuilder.New<forViewModel>(true);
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
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The row must be loaded first because the repository deletes by entity, not by
                // key.
                forViewModel t = await myRepository.SingleOrDefaultAsync(filter);
                if (t != null)
                {
                    await myRepository.DeleteAsync(t);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is treated as success. The response carries a no-data message
                    // and a null Model, so callers must check Model to see whether anything was
                    // removed.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success this is the deleted row as loaded before removal, or null when
                    // nothing matched.
                    response.Model = t;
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
            }
            finally
            {
                // As in the other actions, the finally block logs and closes only when no error
                // path has already done so.
                if (!response.DidError)
                {
                    WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }

            return response;
        }
    }
}
