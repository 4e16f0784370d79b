/*
 * Web API controller that serves read-only queries over stored error data records to authenticated
 * callers who also pass a view-log permission check. Each action creates a repository bound to the
 * shared context, the caller's name and the action name. It builds a LinqKit predicate from its
 * parameters, runs the query, and copies either the repository's error state or its row counts
 * into a response envelope. Each exit from the try block serializes the response into the log
 * (Error on failure, Warn on success) and then closes the repository.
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
using System.Threading.Tasks;
using System.Web.Http;

namespace LandeTo.Controllers
{
    [Authorize]
    public class ErrDataSrcController : BaseApiController
    {
        ErrDataSrcRepository myRepository;

        /// <summary>
        /// One context per controller instance, handed to every repository the actions create.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        String loginUserName;
        String repository_name = "ErrDataSrc";
        String Controller = "ErrDataSrc";


        public ErrDataSrcController()
        {
            this.drarovioDbContext = new CommSBPEntities();
        }
        [HttpGet]
        public async Task<ListModelResponse<err_data_srcViewModel>> GetListsAsync(long? exec_log_seq=null, String tablename="",String err_content = "", DateTime? begin_date=null,
                                                                DateTime? end_date=null,int pageSize=0,int pageNumber =0)
        {
            String action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            // The repository is rebuilt on each call and kept in a field, so the later Close calls
            // act on this call's instance. It is created outside the try block, so a failure here
            // is not caught below.
            this.myRepository = new ErrDataSrcRepository(this.drarovioDbContext,loginUserName, repository_name, action);

            ListModelResponse<err_data_srcViewModel> response = new ListModelResponse<err_data_srcViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            try
            {
              
                // The permission check comes before any filtering or querying. A denied caller
                // gets DidError with the messages set, and no data is read.
                if (!Auth.CanViewLog())
                {

                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));

                    this.myRepository.Close();
                    return response;

                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from a true predicate means no filters match every row; each And below
                // only narrows the result.
                var criteria = PredicateBuilder.New<err_data_srcViewModel>(true);

                if (exec_log_seq.HasValue)
                {
                    criteria = criteria.And(p => p.exec_log_seq == exec_log_seq);

                }

                if (!string.IsNullOrEmpty(tablename))
                {
                    // Substring match on the table name; a null or empty value adds no filter.
                    criteria = criteria.And(p => p.tablename.Contains(tablename));
                }


                if (!string.IsNullOrEmpty(err_content))
                {
                    criteria = criteria.And(p => p.data.Contains(err_content));
                }

                if (begin_date.HasValue)
                {
                    // The begin date is compared with its time part intact, so a time of day
                    // narrows the start.
                    criteria = criteria.And(p => p.create_time >= begin_date);
                }

                if (end_date.HasValue)
                {
                    // The end date is made inclusive of its whole day: any time on that day
                    // becomes midnight at the start of the next day, and the strict less-than then
                    // keeps every record from the end day.
                    var endDate = end_date.Value.Date.AddDays(1);
                    criteria = criteria.And(p => p.create_time < endDate);
                }

                // The repository reports failure through DidError and its messages rather than by
                // throwing, so those are checked right after the query.
                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, criteria);
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));

                    this.myRepository.Close();
                    return response;

                }


                // TotalRows is the repository's reported count for the query, while PageRows
                // counts only the rows returned in this page.
                response.TotalRows = this.myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (this.myRepository.GetTotalRows() > 0) {

                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows); 
                } else {

                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // The catch path logs and closes here; because DidError is now true, the success
                // block below does not close the repository a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));

                this.myRepository.Close();
            }

            // Only successful responses reach this point, and they are logged at Warn level before
            // the repository is closed.
            if (!response.DidError)
            {

                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));

                this.myRepository.Close();
            }
       

            return response;

        }

        [HttpGet]
        public async Task<SingleModelResponse<err_data_srcViewModel>> GetAsync(long exec_log_seq, long line_no)
        {
            String action = "GetAsync";

            loginUserName = GetLoginUserName();
            this.myRepository = new ErrDataSrcRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<err_data_srcViewModel> response = new SingleModelResponse<err_data_srcViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // The lookup matches on the pair exec_log_seq and line_no, with both required. It is
            // built before the try block, since it needs no database access.
            var criteria = PredicateBuilder.New<err_data_srcViewModel>(true);

            criteria = criteria.And(p => p.exec_log_seq == exec_log_seq && p.line_no == line_no);


            try
            {

                if (!Auth.CanViewLog())
                {

                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));

                    this.myRepository.Close();
                    return response;

                }


                // Model can be null when no row matches; the message below then depends on
                // GetTotalRows reflecting this lookup.
                response.Model = await this.myRepository.SingleOrDefaultAsync(criteria);


                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;

                    WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));

                    this.myRepository.Close();
                    return response;

                }

                // The error fields are reset so that a successful lookup always returns an empty
                // ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                if (this.myRepository.GetTotalRows() > 0)
                {

                    response.Message = String.Format("查詢{0}-{1}成功", exec_log_seq, line_no);

                    
                }
                else
                {

                    response.Message = String.Format("查詢{0}-{1}無資料", exec_log_seq, line_no);
                }





            }
            catch (Exception ex)
            {
                // As in the list action, an exception is logged and the repository is closed here,
                // which keeps the success block from running.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);

                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));

                this.myRepository.Close();
            }

            if (!response.DidError)
            {

                WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));

                this.myRepository.Close();
            }

            return response;

        }
    }
}
