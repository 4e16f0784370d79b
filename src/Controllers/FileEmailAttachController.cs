/*
 * Exposes authorized Web API endpoints to list, fetch, replace, partially update and insert file
 * email attachment records, each working on file_email_attachViewModel rows keyed by
 * exec_file_seq. Each action first reads the login user name and builds a fresh
 * FileEmailAttachRepository over the controller's shared CommSBPEntities context, tagged with the
 * action name. It then checks a permission through Auth before calling the repository. Outcomes
 * come back in a response envelope that carries DidError, ErrorMessage and Message. Repository
 * failures are copied from the repository's own DidError, ErrorMessage and Message, and thrown
 * exceptions are caught and formatted by SBPUTIL.GetException.
 */
namespace LandeTo.Controllers
{
    using SBPBatchSettingData.Models;
    using SBPBatchSettingData.Repository;
    using SBPBatchSettingData.ViewModel;
    using LinqKit;
    using SBPUTIL = SBPUTIL.util;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.OData;
    using LandeTo.Responses;

    /// <summary>
    /// 檔案附件檔控制器
    /// </summary>
    [Authorize]
    public class FileEmailAttachController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action, so its error flags and row count only describe
        /// calls made within that action.
        /// </summary>
        private FileEmailAttachRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository built here, so all
        /// of them share one entity context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action before the repository is built,
        /// because the repository receives it.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Fixed name passed to every repository together with the action name.
        /// </summary>
        private string repository_name = "FileEmailAttach";
        /// <summary>
        /// 初始化
        /// </summary>
        public FileEmailAttachController()
        {
            this.drarovioDbContext = new CommSBPEntities();
        }

        #region Operations
        /// <summary>
        /// GetListsAsync取得資料列集合
        /// </summary>
        /// <param name="exec_group">群組統</param>
        /// <param name="keyword">關鍵字</param>
        /// <param name="pageSize">資料頁顯示筆數</param>
        /// <param name="pageNumber">資料頁次</param>
        /// <param name="order_type">排序方式</param>
        /// <returns>任務物件集合</returns>
        [HttpGet]
        public async Task<ListModelResponse<file_email_attachViewModel>> GetListsAsync(
            string exec_group = "",
            string keyword = "",
            int pageSize = 0,
            int pageNumber = 0,
            bool order_type = true)
        {
            // The user name must be read before the repository is constructed, because the
            // repository takes it as an argument.
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileEmailAttachRepository(this.drarovioDbContext, this.loginUserName, this.repository_name, "GetListsAsync");
            ListModelResponse<file_email_attachViewModel> response = new ListModelResponse<file_email_attachViewModel>();

            try
            {
                // Reading needs only CanBatch, while the three write actions require CanEditBatch;
                // a denied call returns before any query runs.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                // The paging values are echoed as received; how zero is handled is left to
                // QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                #region 查詢條件As查詢條件式
                System.Linq.Expressions.Expression<Func<file_email_attachViewModel, bool>> filter;
                // The true default means that when neither exec_group nor keyword is given, the
                // filter keeps every row.
                var expr = PredicateBuilder.New<file_email_attachViewModel>(true);//True()相等於1==1

                // The keyword conditions are collected separately and ORed together, so the whole
                // group enters the main filter as a single AND term.
                var keywordExpr = PredicateBuilder.New<file_email_attachViewModel>(true);
                
                if (!string.IsNullOrEmpty(exec_group))
                {
                    expr = expr.And(p => p.exec_group == exec_group);
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    long exec_file_seq = 0;
                    // TryParse leaves exec_file_seq at 0 when the keyword is not a number. For
                    // example, "123" matches seq 123 or any text field containing "123", while
                    // "abc" matches seq 0 or text containing "abc".
                    long.TryParse(keyword, out exec_file_seq);

                    // With a LinqKit starter, the first Or replaces the true default instead of
                    // being ORed with it; otherwise every row would match the keyword group.
                    keywordExpr = keywordExpr.Or(p => p.exec_file_seq == exec_file_seq);
                    keywordExpr = keywordExpr.Or(p => p.file_keyword.Contains(keyword));
                    keywordExpr = keywordExpr.Or(p => p.note.Contains(keyword));
                    keywordExpr = keywordExpr.Or(p => p.exec_group.Contains(keyword));
  
                    expr = expr.And(keywordExpr);
                }

                filter = expr; 
                #endregion

                // The repository applies the filter, paging and sort direction, and records any
                // failure in its own DidError instead of throwing.
                response.Model = await this.myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // Repository failures are checked before the counts are read, so an error response
                // never reports row totals.
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    return response;
                }

                // TotalRows is the repository's count for the filtered query, while PageRows
                // counts only the rows on this page.
                response.TotalRows = this.myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (this.myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    
                }
                else
                {
                    response.Message = string.Format("查詢無資料");   
                }            
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.GetException(ex);
                response.Message = string.Format("查詢失敗");   
            }

            return response;
        }

        /// <summary>
        /// GetAsync取得資料物件
        /// </summary>
        /// <param name="id">流水號</param>
        /// <returns>資訊物件</returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_email_attachViewModel>> GetAsync(long id)
        {
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileEmailAttachRepository(this.drarovioDbContext, this.loginUserName, this.repository_name, "GetAsync");
            SingleModelResponse<file_email_attachViewModel> response = new SingleModelResponse<file_email_attachViewModel>();

            #region 查詢條件As查詢條件式
            System.Linq.Expressions.Expression<Func<file_email_attachViewModel, bool>> filter;
            // Unlike the list action, this filter is built outside the try block; it matches one
            // record by its sequence id.
            var expr = PredicateBuilder.New<file_email_attachViewModel>(true);
            expr = expr.And(p => p.exec_file_seq == id);
            filter = expr;
            #endregion

            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                // A missing row yields a null Model and is not treated as an error.
                response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                
                if (this.myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";

                // The success or no-data message is chosen from the repository's row count, not
                // from whether Model is null.
                if (this.myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);

                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }                
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.GetException(ex);
                response.Message = string.Format("查詢{0}失敗", id);   
            }

            return response;
        }

        /// <summary>
        /// UpdateAsync更新資料物件
        /// </summary>
        /// <param name="id">流水號</param>
        /// <returns>資訊物件</returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_email_attachViewModel>> UpdateAsync(long id, file_email_attachViewModel entity)
        {
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileEmailAttachRepository(this.drarovioDbContext, this.loginUserName, this.repository_name, "UpdateAsync");

            // The id from the request overwrites the body's key, so the update always targets the
            // addressed record.
            entity.exec_file_seq = id;
            SingleModelResponse<file_email_attachViewModel> response = new SingleModelResponse<file_email_attachViewModel>();
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                // The whole submitted object is used as the new row state; fields left out of the
                // body are not merged with stored values.
                await this.myRepository.UpdateAsync(entity);
                await this.myRepository.SaveAsync(string.Format("更新{0}", id));

                if (this.myRepository.DidError == false) 
                {
                    response.DidError = false;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                    // The response returns the submitted object and does not re-read it from the
                    // database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);   
            }

            return response;
        }

        /// <summary>
        /// PatchAsync更新資料物件
        /// </summary>
        /// <param name="id">流水號</param>
        /// <returns>資訊物件</returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_email_attachViewModel>> PatchAsync(long id, Delta<file_email_attachViewModel> entity)
        {
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileEmailAttachRepository(this.drarovioDbContext, this.loginUserName, this.repository_name, "PatchAsync");

            SingleModelResponse<file_email_attachViewModel> response = new SingleModelResponse<file_email_attachViewModel>();

            #region 查詢條件As查詢條件式
            System.Linq.Expressions.Expression<Func<file_email_attachViewModel, bool>> filter;
            var expr = PredicateBuilder.New<file_email_attachViewModel>(true);
            expr = expr.And(p => p.exec_file_seq == id);
            filter = expr;
            #endregion

            file_email_attachViewModel entityRow = null;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                // The stored row is loaded first so that the Delta changes only the properties the
                // client sent.
                entityRow = await this.myRepository.SingleOrDefaultAsync(filter);

                if (entityRow != null)
                {
                    // Patch copies just the changed properties of the Delta onto the loaded row;
                    // the other fields keep their stored values.
                    entity.Patch(entityRow);
                    await this.myRepository.UpdateAsync(entityRow);
                    await this.myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is recorded on the repository so that the shared success or
                    // error branch below reports it like any repository failure.
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料異常";
                }

                if (this.myRepository.DidError == false) 
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // After saving, the row is read again, so the response shows the stored state
                    // rather than the patched in-memory object.
                    response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);   
            }

            return response;
        }

        /// <summary>
        /// InsertAsync新增資料物件
        /// </summary>
        /// <param name="entity">資料物件</param>
        /// <returns>資訊物件</returns>
        [HttpPost]
        public async Task<SingleModelResponse<file_email_attachViewModel>> InsertAsync(file_email_attachViewModel entity)
        {
            this.loginUserName = this.GetLoginUserName();
            this.myRepository = new FileEmailAttachRepository(this.drarovioDbContext, this.loginUserName, this.repository_name, "InsertAsync");
            SingleModelResponse<file_email_attachViewModel> response = new SingleModelResponse<file_email_attachViewModel>();

            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                // A null body is recorded as a repository error, so the response goes through the
                // same error branch as a failed save.
                if (entity != null)
                {
                    await this.myRepository.InsertAsync(entity);
                    // The save message uses the key as submitted in the body.
                    await this.myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    this.myRepository.DidError = true;
                    this.myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (this.myRepository.DidError == false) 
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = this.myRepository.Message;
                    // The response returns the same object that was passed to InsertAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = this.myRepository.ErrorMessage;
                    response.Message = this.myRepository.Message;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.GetException(ex);
                // The failure message carries no key, because the entity may be the cause of the
                // exception.
                response.Message = string.Format("新增失敗");
            }

            return response;
        }               
        #endregion
    }
}
