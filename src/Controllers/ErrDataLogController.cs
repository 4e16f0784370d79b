/*
 * Serves read-only queries over the error-data log, returning either a filtered, paged list or one
 * entry by its error key. Each action gets the caller's name, builds a new repository over the
 * controller's context, and refuses callers without view-log permission. The list filter is a
 * LinqKit predicate that starts out matching every row. A free-text keyword group is Or-combined
 * across several text columns, and each specific field filter is then And-combined onto it.
 * Results, denials and exceptions are all serialized into the log, and the repository is closed
 * once on each path.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Web.Http;
using SBPBatchSettingData.Models;
using LinqKit;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authentication is required at the class level, and each action also checks view-log
    /// permission on its own.
    /// </summary>
    [Authorize]
    public class ErrDataLogController : BaseApiController
    {
        /// <summary>
        /// Reassigned on every call, because its constructor takes the current user and action
        /// name.
        /// </summary>
        private ErrDataLogRepository myRepository;
        /// <summary>
        /// One context per controller instance, shared by the repositories that its actions create.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private String loginUserName;
        private String repository_name = "ErrDataLog";
        private String Controller = "ErrDataLog";

        public ErrDataLogController() : base()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Null or empty filters are skipped. order_type is passed to QueryAsync unchanged and is
        /// not used otherwise here.
        /// </summary>
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<err_data_logViewModel>> GetListsAsync(long? exec_log_seq = null,
            String keyword = "", String filename = "", String tablename = "",
            String columnname = "", String err_type = "", String err_key = "", 
            String err_desc = "", String err_content = "", String ext_column_value = "",DateTime? begin_date = null,
            DateTime? end_date = null, int pageSize = 0, int pageNumber = 0, Boolean order_type= false)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ErrDataLogRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<err_data_logViewModel> response = new ListModelResponse<err_data_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // In this action the permission check runs before the try block, so a denial returns
            // at once with DidError set and the repository closed.
            if (!Auth.CanViewLog())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            try
            {
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from true means that with no filters at all, every row in the log
                // matches.
                ExpressionStarter<err_data_logViewModel> searchCondition = PredicateBuilder.New<err_data_logViewModel>(true);

                if (exec_log_seq != null)
                {
                    searchCondition = searchCondition.And(p => p.exec_log_seq == exec_log_seq);
                }

                // A separate starter holds the keyword alternatives. The first Or replaces its
                // default, so the group matches a row if any one of the four tests holds.
                ExpressionStarter<err_data_logViewModel> search_keyword = PredicateBuilder.New<err_data_logViewModel>(true);
                if (!String.IsNullOrEmpty(keyword))
                {
                    // The error key is matched by prefix only, while the other three keyword
                    // columns match a substring anywhere.
                    search_keyword = search_keyword.Or(p => p.err_key.StartsWith(keyword));
                    search_keyword = search_keyword.Or(p => p.ext_column_value.Contains(keyword));
                    search_keyword = search_keyword.Or(p => p.err_desc.Contains(keyword));
                    search_keyword = search_keyword.Or(p => p.err_content.Contains(keyword));
                }
                // The group is always And-ed in. With an empty keyword it never leaves its
                // starting value of true, so it adds no restriction.
                searchCondition = searchCondition.And(search_keyword);

                if (!String.IsNullOrEmpty(filename))
                {
                    searchCondition = searchCondition.And(p => p.filename.Contains(filename));
                }

                if (!String.IsNullOrEmpty(tablename))
                {
                    searchCondition = searchCondition.And(p => p.tablename.Contains(tablename));
                }

                if (!String.IsNullOrEmpty(columnname))
                {
                    // Column name, error type and error key are exact matches. The error key can
                    // be searched both here and by prefix through the keyword, and then both
                    // conditions apply.
                    searchCondition = searchCondition.And(p => p.columnname == columnname);
                }

                if (!String.IsNullOrEmpty(err_type))
                {
                    searchCondition = searchCondition.And(p => p.err_type == err_type);
                }

                if (!String.IsNullOrEmpty(err_key))
                {
                    searchCondition = searchCondition.And(p => p.err_key == err_key);
                }

                if (!String.IsNullOrEmpty(err_desc))
                {
                    // Description, content and extra column value are substring filters, and they
                    // narrow the result on top of any keyword match.
                    searchCondition = searchCondition.And(p => p.err_desc.Contains(err_desc));
                }

                if (!String.IsNullOrEmpty(err_content))
                {
                    searchCondition = searchCondition.And(p => p.err_content.Contains(err_content));
                }

                if (!String.IsNullOrEmpty(ext_column_value))
                {
                    searchCondition = searchCondition.And(p => p.ext_column_value.Contains(ext_column_value));
                }

                if (begin_date.HasValue)
                {
                    // The begin bound is inclusive, and any time part of it is kept.
                    searchCondition = searchCondition.And(p => p.create_time >= (begin_date));
                }
                if (end_date.HasValue)
                {
                    // The end date is cut to midnight and moved forward one day, so that with <
                    // every row from the end day is included. For example, 09:00 on a given day
                    // becomes midnight at the start of the next day.
                    DateTime end_date_add = end_date.Value.Date.AddDays(1);
                    searchCondition = searchCondition.And(p => p.create_time < (end_date_add));
                }

                // Query failures are signalled through DidError on the repository and are checked
                // right after this call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, searchCondition,order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows counts every matching row, and PageRows counts only those on the
                // returned page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The total count decides between the summary message and the no-data message.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // With DidError set here, the final success block is skipped, so this Close is the
                // only one on the exception path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only successful requests reach this block; they are logged at Warn level before the
            // repository is closed.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<err_data_logViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ErrDataLogRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<err_data_logViewModel> response = new SingleModelResponse<err_data_logViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<err_data_logViewModel> searchCondition = PredicateBuilder.New<err_data_logViewModel>(true);
            // The lookup uses err_log_seq as its only condition.
            searchCondition = searchCondition.And(p => p.err_log_seq == id);

            try
            {
                // Inside the try block here, a denial still returns early and closes the
                // repository itself.
                if (!Auth.CanViewLog())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A repository error is handled on the DidError path below, not by an exception.
                response.Model = await myRepository.SingleOrDefaultAsync(searchCondition);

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

                // The found or not-found wording follows the repository's row count, and Model can
                // be null when nothing matched.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", id);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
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
    }
}
