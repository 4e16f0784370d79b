/*
 * Exposes list, update, insert, group insert, delete and select-SQL generation endpoints for
 * column mapping rows keyed by schema, table, column and column group. All data work goes to one
 * repository built in the constructor on its own EF context. Each action checks a permission
 * first. The update and insert actions stamp the repository with the authenticated user's name
 * before calling Update, Insert or InsertTable, followed by SaveAsync with a descriptive text.
 * Outcomes travel back through the repository's DidError, ErrorMessage and Message fields, which
 * the actions copy into a response object. Inside the try blocks, exceptions become error
 * responses instead of propagating.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using LandeTo.Responses;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using LinqKit;
using System.Linq.Expressions;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    [Authorize]
    public class TableColumnMappingController : BaseApiController
    {
        /// <summary>
        /// Shared by every action on this controller instance. Its DidError, ErrorMessage and
        /// Message fields carry the outcome of the last operation, and the actions themselves also
        /// write those fields for null-input and not-found cases.
        /// </summary>
        private SBPBatchSettingData.Repository.TableColumnMappingRepository myRepository;
         /// <summary>
         /// The new CommSBPEntities context is not kept in a field, so the repository is its only
         /// holder in this controller.
         /// </summary>
         public TableColumnMappingController()
        {            
            SBPBatchSettingData.Models.CommSBPEntities db = new SBPBatchSettingData.Models.CommSBPEntities();
            myRepository = new SBPBatchSettingData.Repository.TableColumnMappingRepository(db);

        }

        /// <summary>
        /// 取得資料集合
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="column_group_key"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize">每頁顯示筆數</param>
        /// <param name="pageNumber">目前頁次，第一頁為: 0</param>
        /// <param name="order_type">排序類型, true:遞增排序；false:遞減排序</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.Models.vw_table_view_column_group_list_ext>> GetLists(string schemaname, string tablename, string column_group_key = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            
            var response = new ListModelResponse<SBPBatchSettingData.Models.vw_table_view_column_group_list_ext>();
            try
            {

                // Reading needs the code permission, a different check from the CanEditTable used
                // by the write actions.
                if (!Auth.CanCode())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                var var_predicate = PredicateBuilder.New<SBPBatchSettingData.Models.vw_table_view_column_group_list_ext>(true);
                var wherePredicateOR = PredicateBuilder.New<SBPBatchSettingData.Models.vw_table_view_column_group_list_ext>(true);
                //AND
                var_predicate = var_predicate.And(p => p.schemaname == schemaname);
                // schemaname and tablename are always added to the filter with no empty check,
                // while column_group_key narrows the result only when non-empty.
                var_predicate = var_predicate.And(p => p.tablename == tablename);
                if (!string.IsNullOrEmpty(column_group_key))
                {
                    var_predicate = var_predicate.And(p => p.column_group_key == column_group_key);
                }

                // With schemaname dbo, tablename T, empty column_group_key and keyword id, the
                // filter is schemaname == dbo AND tablename == T AND (mapping_column,
                // mapping_column_desc, columnname or columncname contains id).
                if (!string.IsNullOrEmpty(keyword))
                {
                    wherePredicateOR = wherePredicateOR.Or(p => p.mapping_column.Contains(keyword));
                    wherePredicateOR = wherePredicateOR.Or(p => p.mapping_column_desc.Contains(keyword));
                    wherePredicateOR = wherePredicateOR.Or(p => p.columnname.Contains(keyword));
                    wherePredicateOR = wherePredicateOR.Or(p => p.columncname.Contains(keyword));
                    var_predicate = var_predicate.And(wherePredicateOR);
                }


                // The paging arguments pass straight through; per the parameter docs the first
                // page is 0, and both default to 0.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, var_predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count(); ;

                // A zero total yields the no-data message with DidError still false, so an empty
                // list is not an error.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                    response.TotalRows,
                    response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }



            }
            catch (Exception e)
            {
                response.DidError = true;
                // The exception text comes from SBPUTIL.util.GetException; unlike
                // ProgramSetController, nothing is logged here.
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("查詢失敗");

            }
            return response;
        }
        
        /// <summary>
        /// 更新資料
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="column_group_key"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>> Update(string schemaname, string tablename, string columnname, string column_group_key , SBPBatchSettingData.ViewModel.column_mappingViewModel entity)
        {
            // Only an authenticated caller replaces the repository's loginUserName; otherwise it
            // keeps whatever value it already holds.
            if (User.Identity.IsAuthenticated)
            {
                myRepository.loginUserName = User.Identity.Name;
            }
            // The key fields from the request parameters overwrite any sent in the body, so Update
            // receives the keys named by the URL rather than the body's. These assignments run
            // before the permission check and outside the try block.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;
            entity.column_group_key = column_group_key;
            
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>();
            // Editing needs CanEditTable; a denied call returns before the repository is touched.
            if (!Auth.CanEditTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            try
            {
                // The SaveAsync text names the four keys; for schema dbo, table T, column C and
                // group G it reads 更新dbo.T.C-G. The outcome is read from DidError afterwards.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format(@"更新{0}.{1}.{2}-{3}", entity.schemaname, entity.tablename, entity.columnname, entity.column_group_key));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";                   
                    response.Message = myRepository.Message;
                    // On success the echoed model is the request entity with its overwritten keys,
                    // not a row reloaded from the database.
                    response.Model = entity;                   
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                }

            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                // The failure message reuses the entity's keys, which here always equal the
                // request parameters set above.
                response.Message = string.Format(@"更新{0}.{1}.{2}-{3}失敗", entity.schemaname, entity.tablename, entity.columnname, entity.column_group_key);
            }

            return response;
        }
        
        /// <summary>
        /// Insert 資料
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>> Insert(SBPBatchSettingData.ViewModel.column_mappingViewModel entity)
        {
            if (User.Identity.IsAuthenticated)
            {
                myRepository.loginUserName = User.Identity.Name;
            }
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>();
            if (!Auth.CanEditTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            try
            {
                // A null body is reported through the repository's own error fields, so the shared
                // block below copies the result in the same way for both cases.
                if(entity != null)
                {
                    myRepository.Insert(entity);
                    await myRepository.SaveAsync(string.Format(@"新增{0}.{1}.{2}-{3}", entity.schemaname, entity.tablename, entity.columnname, entity.column_group_key));

                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                
                

                // This check covers both a failed save and the null-body case set just above.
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
                }

            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("新增失敗");
            }

            return response;
        }

        /// <summary>
        /// 新增欄位群組
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/TableColumnMapping/AddList")]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>> InsertTable(SBPBatchSettingData.ViewModel.column_mappingViewModel entity)
        {
            // Reached at api/TableColumnMapping/AddList. User stamping, the permission check and
            // result copying follow the same pattern as Insert.
            if (User.Identity.IsAuthenticated)
            {
                myRepository.loginUserName = User.Identity.Name;
            }
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>();
            if (!Auth.CanEditTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            try
            {
                if (entity != null)
                {
                    // Unlike Insert, this calls InsertTable, and the save description names only
                    // schema, table and group, with no column. For dbo, T and G it reads
                    // 新增dbo.T-G.
                    myRepository.InsertTable(entity);
                    await myRepository.SaveAsync(string.Format(@"新增{0}.{1}-{2}", entity.schemaname, entity.tablename, entity.column_group_key));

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
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }

            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format("新增失敗");
            }

            return response;
        }

        /// <summary>
        /// 刪除資料
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="column_group_key"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>> Delete(string schemaname, string tablename, string columnname, string column_group_key)
        {

            // Delete never sets loginUserName on the repository, unlike the update and insert
            // actions.
            var response = new SingleModelResponse<SBPBatchSettingData.ViewModel.column_mappingViewModel>();
            if (!Auth.CanEditTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            // The predicate requires all four keys to match exactly; a null or empty key is
            // compared as given, not skipped.
            var var_predicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.column_mappingViewModel>(true);
            var_predicate = var_predicate.And(p => p.schemaname == schemaname);
            var_predicate = var_predicate.And(p => p.tablename == tablename);
            var_predicate = var_predicate.And(p => p.columnname == columnname);
            var_predicate = var_predicate.And(p => p.column_group_key == column_group_key);

            try
            {
                var data = await myRepository.SingleOrDefaultAsync(var_predicate);
                if (data != null)
                {
                    myRepository.Delete(data);
                    await myRepository.SaveAsync(string.Format(@"刪除{0}.{1}.{2}-{3}", schemaname, tablename, columnname, column_group_key));
                }
                else
                {
                    // A missing row is treated as success: DidError is forced false, the not-found
                    // message is returned and Model is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                // Copies the repository's fields for both the deleted-row and not-found outcomes.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = data;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                }

            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(e);
                response.Message = string.Format(string.Format(@"刪除{0}.{1}.{2}-{3}失敗", schemaname, tablename, columnname, column_group_key));
            }

            return response;
        }

        /// <summary>
        /// 產生select sql 語法
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="column_group_key"></param>
        /// <param name="table_alias"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/tableColumnMapping/gen_select_sql")]
        public async Task<SingleModelResponse<string>> gen_select_sqlAsync(string schemaname, string tablename, string column_group_key , string table_alias = "")
        {
            // A null alias becomes an empty string before it reaches the repository; an empty
            // alias is reassigned the same value.
            if(string.IsNullOrEmpty(table_alias))
            {
                table_alias = "";
            }

            var response = new SingleModelResponse<string>();

            // Generating SQL needs only CanTable, a different check from the edit actions.
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }
            // This call sits outside any try block, so an exception from it propagates out of the
            // action instead of becoming an error response.
            response.Model = await myRepository.gen_select_column_group_sqlAsync(schemaname, tablename, column_group_key,table_alias);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message carry the repository's ErrorMessage.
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
