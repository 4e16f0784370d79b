/*
 * Exposes Web API endpoints over table metadata kept in the CommSBPEntities context. The endpoints
 * list and look up tables and foreign-key relations, copy, update, patch, insert and delete table
 * definitions, and request generated SQL scripts. Each action checks a permission through Auth
 * first, then makes one or a few calls on the shared TableRepository. Reads build LinqKit
 * predicates from query-string values and pass them to the repository's query methods. After each
 * call the action reads the repository's DidError, ErrorMessage, Message and GetTotalRows state
 * and copies it into a ListModelResponse or SingleModelResponse, so failures come back as flags in
 * the response body and not as HTTP errors.
 */
using System;
using SBPBatchSettingData.Models;
using System.Web.Http;
using System.Threading.Tasks;
using LandeTo.Responses;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using LinqKit;
using System.Linq.Expressions;
using System.Linq;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API rejects unauthenticated callers before any action runs. Each action then adds its
    /// own Auth check: CanTable for reads and script generation, CanEditTable for changes, and
    /// CanExecSql for running the create-table statement.
    /// </summary>
    [Authorize]
    public class TableController : ApiController
    {
        /// <summary>
        /// Both repositories are built on the same CommSBPEntities instance, so they share one
        /// change tracker and one connection scope for the life of this controller.
        /// </summary>
        public TableController()
        {
            var dbContext = new CommSBPEntities();
            myRepository = new TableRepository(dbContext);
            detailRepository = new TableDetailRepository(dbContext);
        }
        /// <summary>
        /// Holds per-call result state (DidError, ErrorMessage, Message, total row count) as well
        /// as data access. Every action reads that state right after awaiting a repository call,
        /// because the next call on the same instance can change it.
        /// </summary>
        private TableRepository myRepository;
        private TableDetailRepository detailRepository;

        /// <summary>
        /// Returns one page of extended table-list rows filtered by category, table type and a
        /// free-text keyword. The keyword accepts "schema.table" and a leading "=" for exact
        /// matching.
        /// </summary>
        [HttpGet]
        [Route("api/Table/TableExtList")]
        public async Task<ListModelResponse<vw_table_list_ext>> GetListsExtAsync(string category = "", string ttype = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The response is created outside the try block so the catch block can still fill in
            // its error fields.
            var response = new ListModelResponse<vw_table_list_ext>();

            try
            {
                // A failed permission check returns early with the error flag set, and no query is
                // built or run.
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                // These stay empty unless the keyword has exactly one dot. Later branches test
                // them to choose between a schema/table filter and the general OR search.
                string schemaname = "";
                string tablename = "";
                bool fullsearch = false;

                // The paging values are copied back to the caller unchanged. The repository
                // decides what zero means for pageSize and pageNumber.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // The predicate starts as "true", so when category, ttype and keyword are all
                // empty every row of the view matches.
                var predicate = PredicateBuilder.New<vw_table_list_ext>(true);

                // This LinqKit starter holds the OR group. Its first Or replaces the initial true,
                // so the group is not made always-true. If Or is never called, the group stays
                // true and adding it with And changes nothing.
                var predicateOR = PredicateBuilder.New<vw_table_list_ext>(true);
                if (!string.IsNullOrEmpty(category))
                {
                    // Category is a substring match, so "Fin" also matches a category such as
                    // "Finance".
                    predicate = predicate.And(p => p.category.Contains(category));
                }

                if (!string.IsNullOrEmpty(ttype))
                {
                    // Table type must match exactly, unlike category.
                    predicate = predicate.And(p => p.ttype == ttype);
                }

                if (!string.IsNullOrEmpty(keyword))
                {

                    // A leading "=" turns on exact matching and is stripped before any predicate
                    // uses the keyword. For example, "=dbo.Orders" becomes "dbo.Orders" with
                    // fullsearch true.
                    if (keyword.StartsWith("="))
                    {
                        fullsearch = true;
                        keyword = keyword.Substring(1);
                    }

                    // Only a keyword with exactly one dot is split. "dbo.Orders" gives schemaname
                    // "dbo" and tablename "Orders". "a.b.c" has three parts, so nothing is split
                    // and the whole keyword goes to the OR search.
                    var keywordParts = keyword.Split('.');
                    if (keywordParts.Length == 2)
                    {
                        schemaname = keywordParts[0];
                        tablename = keywordParts[1];
                    }

                    // The schema part is always compared with equality, even without the "="
                    // prefix.
                    if (!string.IsNullOrEmpty(schemaname))
                    {
                        predicate = predicate.And(p => p.schemaname == schemaname);
                    }
                    if (!string.IsNullOrEmpty(tablename))
                    {
                        // Without "=", "dbo.Ord" matches any dbo table whose name contains "Ord".
                        // With "=dbo.Orders", only the table named exactly Orders matches.
                        if (!fullsearch)
                        {
                            predicate = predicate.And(p => p.tablename.Contains(tablename));
                        }
                        else
                        {
                            predicate = predicate.And(p => p.tablename == tablename);
                        }
                    }

                    // The general search runs only when no schema was split out. For example,
                    // "Orders" with no dot is tested against schema, category, table name and
                    // tablecname, and any one hit is enough.
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        // The schema column is compared by equality in both modes, so a partial
                        // schema name never matches here.
                        predicateOR = predicateOR.Or(p => p.schemaname == keyword);
                        if (!fullsearch)
                        {
                            predicateOR = predicateOR.Or(p => p.category.Contains(keyword));
                            predicateOR = predicateOR.Or(p => p.tablename.Contains(keyword));
                            predicateOR = predicateOR.Or(p => p.tablecname.Contains(keyword));
                        }
                        else
                        {
                            predicateOR = predicateOR.Or(p => p.category == keyword);
                            predicateOR = predicateOR.Or(p => p.tablename == keyword);
                            predicateOR = predicateOR.Or(p => p.tablecname == keyword);
                        }
                        // The OR group is added as one term, giving category AND ttype AND (any of
                        // the OR conditions).
                        predicate = predicate.And(predicateOR);
                    }

                }
                // The repository is queried with the combined predicate over vw_table_list_ext.
                // The sort direction flag is passed through as given.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                // The repository reports failure through its own flags instead of throwing, so
                // this check has to run before its row count is read.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                // TotalRows is the repository's count across all pages, and PageRows is the size
                // of the returned page. For example, 57 matches with 20 rows returned produces
                // "Total of records: 57,current of records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message is chosen from the repository's total, not from the page. A page
                // past the end can therefore come back empty with a non-zero total.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into error text with the GetException extension, so the
                // caller always receives a response object and never an unhandled fault.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"查詢失敗");

            }

            return response;
        }

        /// <summary>
        /// Lists foreign-key relations for a table, optionally narrowed by a keyword that can match
        /// either side of the relation.
        /// </summary>
        [HttpGet]
        [Route("api/Table/TableListFK")]
        public async Task<ListModelResponse<vw_table_fk_relation>> GetListsFKAsync(string schemaname, string tablename, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var response = new ListModelResponse<vw_table_fk_relation>();

            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                var predicate = PredicateBuilder.New<vw_table_fk_relation>(true);
                // Schema must match exactly, but the table name is a substring match. "Order"
                // therefore returns relations for both Orders and OrderItems in that schema.
                predicate = predicate.And(p => p.schemaname == schemaname);
                predicate = predicate.And(p => p.tablename.Contains(tablename));

                var predicateOR = PredicateBuilder.New<vw_table_fk_relation>(true);

                // With a keyword, a row matches if the keyword appears in the schema or table name
                // on either the referencing or the referenced side.
                if (!string.IsNullOrEmpty(keyword))
                {
                    //fk_schemaname , schemaname, fk_tablename, tablename

                    predicateOR = predicateOR.Or(p => p.fk_schemaname.Contains(keyword));
                    predicateOR = predicateOR.Or(p => p.schemaname.Contains(keyword));
                    predicateOR = predicateOR.Or(p => p.fk_tablename.Contains(keyword));
                    predicateOR = predicateOR.Or(p => p.tablename.Contains(keyword));
                }
                // When the keyword is empty the OR group never starts, so this And adds only
                // "true" and the schema/table filter stands alone.
                predicate = predicate.And(predicateOR);


                // The fourth argument is the literal true, so this list is always requested with
                // the same sort direction.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, true);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"查詢失敗");

            }

            return response;
        }

        /// <summary>
        /// Lists relations for one exact fk_schemaname and fk_tablename pair, optionally narrowed
        /// by a keyword on the other side's schema or table name.
        /// </summary>
        [HttpGet]
        [Route("api/Table/TableListFKed")]
        public async Task<ListModelResponse<vw_table_fk_relation>> GetListsFKedAsync(string fk_schemaname, string fk_tablename, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var response = new ListModelResponse<vw_table_fk_relation>();

            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                var predicate = PredicateBuilder.New<vw_table_fk_relation>(true);
                // Both fk_ values must match exactly, so a partial name returns nothing.
                predicate = predicate.And(p => p.fk_schemaname == fk_schemaname);
                predicate = predicate.And(p => p.fk_tablename == fk_tablename);

                var predicateOR = PredicateBuilder.New<vw_table_fk_relation>(true);

                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is tested only against schemaname and tablename, not against the
                    // fk_ columns that are already fixed above.
                    predicateOR = predicateOR.Or(p => p.schemaname.Contains(keyword));
                    predicateOR = predicateOR.Or(p => p.tablename.Contains(keyword));
                }
                predicate = predicate.And(predicateOR);


                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"查詢失敗");

            }

            return response;
        }

        /// <summary>
        /// Lists the column-level pairs between one exact table and one exact fk table.
        /// </summary>
        [HttpGet]
        [Route("api/Table/TableDetailFK")]
        public async Task<ListModelResponse<vw_table_column_fk_relation>> GetListsDetailFKAsync(
            string schemaname, string tablename,
            string fk_schemaname, string fk_tablename, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var response = new ListModelResponse<vw_table_column_fk_relation>();

            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                var predicate = PredicateBuilder.New<vw_table_column_fk_relation>(true);
                // All four conditions are equalities, so the result is limited to the single table
                // pair named by the caller.
                predicate = predicate.And(p => p.schemaname == schemaname);
                predicate = predicate.And(p => p.tablename == tablename);
                predicate = predicate.And(p => p.fk_schemaname == fk_schemaname);
                predicate = predicate.And(p => p.fk_tablename == fk_tablename);

                var predicateOR = PredicateBuilder.New<vw_table_column_fk_relation>(true);

                if (!string.IsNullOrEmpty(keyword))
                {
                    // The keyword is a substring match on the column name on either side of the
                    // pair.
                    predicateOR = predicateOR.Or(p => p.columnname.Contains(keyword));
                    predicateOR = predicateOR.Or(p => p.fk_columnname.Contains(keyword));
                }
                predicate = predicate.And(predicateOR);


                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"查詢失敗");

            }

            return response;
        }

        /// <summary>
        /// Returns a page of table_listViewModel rows. It uses the same keyword rules as the
        /// extended list, but the category filter runs against table_cat_desc and there is no
        /// table-type filter. With no Route attribute, this GET is reached through the
        /// application's convention routes.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<table_listViewModel>> GetListsAsync(string category = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var response = new ListModelResponse<table_listViewModel>();

            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                string schemaname = "";
                string tablename = "";
                bool fullsearch = false;

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                var predicate = PredicateBuilder.New<table_listViewModel>(true);

                var predicateOR = PredicateBuilder.New<table_listViewModel>(true);
                if (!string.IsNullOrEmpty(category))
                {
                    // Category is a substring match on table_cat_desc.
                    predicate = predicate.And(p => p.table_cat_desc.Contains(category));
                }
                if (!string.IsNullOrEmpty(keyword))
                {

                    // As in the extended list, a leading "=" switches the later table-name and OR
                    // comparisons to equality and is removed from the keyword.
                    if (keyword.StartsWith("="))
                    {
                        fullsearch = true;
                        keyword = keyword.Substring(1);
                    }

                    // Only a keyword with exactly one dot sets schemaname and tablename. Every
                    // other form leaves them empty and goes to the OR search.
                    var keywordParts = keyword.Split('.');
                    if (keywordParts.Length == 2)
                    {
                        schemaname = keywordParts[0];
                        tablename = keywordParts[1];
                    }

                    if (!string.IsNullOrEmpty(schemaname))
                    {
                        predicate = predicate.And(p => p.schemaname == schemaname);
                    }
                    if (!string.IsNullOrEmpty(tablename))
                    {
                        if (!fullsearch)
                        {
                            predicate = predicate.And(p => p.tablename.Contains(tablename));
                        }
                        else
                        {
                            predicate = predicate.And(p => p.tablename == tablename);
                        }
                    }

                    // The OR search runs only when no schema part was found. It covers schema
                    // (always equality), table_cat_desc, tablename and tablecname.
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        predicateOR = predicateOR.Or(p => p.schemaname == keyword);
                        if (!fullsearch)
                        {
                            predicateOR = predicateOR.Or(p => p.table_cat_desc.Contains(keyword));
                            predicateOR = predicateOR.Or(p => p.tablename.Contains(keyword));
                            predicateOR = predicateOR.Or(p => p.tablecname.Contains(keyword));
                        }
                        else
                        {
                            predicateOR = predicateOR.Or(p => p.table_cat_desc == keyword);
                            predicateOR = predicateOR.Or(p => p.tablename == keyword);
                            predicateOR = predicateOR.Or(p => p.tablecname == keyword);
                        }
                        predicate = predicate.And(predicateOR);
                    }

                }
                // The query runs over table_listViewModel with the combined predicate and the
                // caller's sort flag.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.TotalRows = myRepository.GetTotalRows();
                // PageRows counts the rows actually returned. TotalRows comes from the
                // repository's count of all matches.
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format($"Total of records: {response.TotalRows},current of records:{response.PageRows}");
                }
                else
                {
                    response.Message = string.Format($"查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"查詢失敗");

            }

            return response;
        }






        /// <summary>
        /// Looks up one extended table row by exact schema and table name.
        /// </summary>
        [HttpGet]
        [Route("api/Table/TableExtBy")]
        public async Task<SingleModelResponse<vw_table_list_ext>> GetTableExtByTablenameAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<vw_table_list_ext>();

            // The predicate is built before the try block. It captures the two parameters, which
            // the repository evaluates when it runs the query.
            var predicate = PredicateBuilder.New<vw_table_list_ext>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }
                // SingleOrDefaultAsync returns null when no row matches, so Model can be null even
                // on success.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";


                // The success or no-data message follows the repository's row count from this
                // lookup, not whether Model is null.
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
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                // The failure message names the table that was requested.
                response.Message = string.Format($"查詢{schemaname}.{tablename}失敗");

            }

            return response;
        }


        /// <summary>
        /// Same single lookup as the extended version, but against table_listViewModel, with no
        /// attribute route.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<table_listViewModel>> GetTableByTablenameAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<table_listViewModel>();

            var predicate = PredicateBuilder.New<table_listViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";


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
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"查詢{schemaname}.{tablename}失敗");

            }

            return response;
        }


        /// <summary>
        /// Copies a table definition to a new schema and table name through the repository. Only
        /// callers allowed to edit tables may use it.
        /// </summary>
        [HttpGet]
        [Route("api/Table/copy")]
        public async Task<SingleModelResponse<table_listViewModel>> copyAsync(string src_schemaname, string src_tablename, string to_schemaname, string to_tablename, string to_tablecname = "", string to_file_group = "PRIMARY")
        {
            var response = new SingleModelResponse<table_listViewModel>();
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                // If no display name is given, the new table's display name is its table name. For
                // example, to_tablename "Orders2" with no to_tablecname gives "Orders2" for both.
                if (string.IsNullOrEmpty(to_tablecname)) to_tablecname = to_tablename;

                // The file group defaults to PRIMARY when the caller omits it. The repository
                // returns the new definition, which becomes the response model.
                response.Model = await myRepository.CopyAsync(src_schemaname, src_tablename, to_schemaname, to_tablename, to_tablecname, to_file_group);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                // The success message names both the source and the target table.
                response.Message = string.Format($"複製{src_schemaname}.{src_tablename}到{to_schemaname}.{to_tablename}成功");
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"複製{src_schemaname}.{src_tablename}到{to_schemaname}.{to_tablename}失敗");

            }

            return response;
        }





        /// <summary>
        /// Replaces a table definition with the body sent. Schema and table name come from the
        /// route or query values, not from the body.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<table_listViewModel>> UpdateAsync(string schemaname, string tablename, table_listViewModel entity)
        {
            // The caller's name is stored on the repository before the update and save run, so the
            // save can see it.
            if (User.Identity.IsAuthenticated)
            {
                myRepository.loginUserName = User.Identity.Name;
            }

            // Route values overwrite the body's keys, so a body naming another table still updates
            // the table named in the URL.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            // A null err_columnname becomes an empty string before it reaches the repository. An
            // already empty value is left as it is.
            if (string.IsNullOrEmpty(entity.err_columnname)) entity.err_columnname = "";

            var response = new SingleModelResponse<table_listViewModel>();
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }
                // UpdateAsync only stages the change. SaveAsync commits it, and its message
                // argument describes the operation.
                await myRepository.UpdateAsync(entity);

                await myRepository.SaveAsync(string.Format($"更新{schemaname}.{tablename}"));

                // On success the response echoes the entity as received with its overwritten keys,
                // not a value reloaded from the store.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"更新{schemaname}.{tablename}失敗");
            }

            return response;
        }



        /// <summary>
        /// Applies a partial update: only the properties present in the Delta are changed on the
        /// stored row.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<table_listViewModel>> PatchAsync(string schemaname, string tablename, System.Web.Http.OData.Delta<table_listViewModel> entity)
        {
            var response = new SingleModelResponse<table_listViewModel>();

            var predicate = PredicateBuilder.New<table_listViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }
                // The existing row must be loaded first so the Delta has a target to patch.
                var obj = await myRepository.SingleOrDefaultAsync(predicate);
                if (obj != null)
                {
                    // Delta<T>.Patch copies only the properties set in the request onto obj. All
                    // other properties keep their stored values.
                    entity.Patch(obj);
                    myRepository.Update(obj);
                    await myRepository.SaveAsync(string.Format($"更新{schemaname}.{tablename}"));
                }
                else
                {
                    // A missing row is recorded on the repository's own error flags, so the shared
                    // check below handles it like a repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the patched object after the save.
                    response.Model = obj;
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
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"更新{schemaname}.{tablename}失敗");
            }

            return response;
        }


        /// <summary>
        /// Adds a new table definition from the request body. The schema and table names in the
        /// body are used in the save message.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<table_listViewModel>> InsertAsync(table_listViewModel entity)
        {
            // As in UpdateAsync, the caller's name reaches the repository before anything is
            // saved.
            if (User.Identity.IsAuthenticated)
            {
                myRepository.loginUserName = User.Identity.Name;
            }

            var response = new SingleModelResponse<table_listViewModel>();
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                // A null body sets the repository's error flag instead of throwing. The save is
                // skipped and the shared check below turns it into an error response.
                if (entity != null)
                {
                    var schemaname = entity.schemaname;
                    var tablename = entity.tablename;
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format($"新增{schemaname}.{tablename}"));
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"新增失敗");
            }
            return response;
        }


        /// <summary>
        /// Deletes one table definition found by exact schema and table name.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<table_listViewModel>> DeleteAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<table_listViewModel>();

            var predicate = PredicateBuilder.New<table_listViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }
                // The row is loaded first. Deleting needs the tracked object, and the object is
                // returned to the caller.
                var obj = await myRepository.SingleOrDefaultAsync(predicate);
                if (obj != null)
                {
                    await myRepository.DeleteAsync(obj);
                    await myRepository.SaveAsync(string.Format($"刪除{schemaname}.{tablename}"));
                }
                else
                {
                    // A missing row is treated as success with a no-data message, so a delete of
                    // something absent does not report an error. Model is then null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = obj;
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
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"刪除{schemaname}.{tablename}失敗");

            }
            return response;
        }

        /// <summary>
        /// Asks the repository to delete the detail records of one table. The response carries only
        /// flags and a message, no model.
        /// </summary>
        [HttpDelete]
        [Route("api/table/delete_detail")]
        public async Task<SingleModelResponse<table_listViewModel>> DeleteDetailAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<table_listViewModel>();

            try
            {
                if (!Auth.CanEditTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }
                await myRepository.DeleteDetailAsync(schemaname, tablename);

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // Success and failure messages are built here from the table name, not taken
                    // from the repository's Message.
                    response.Message = string.Format($"刪除{schemaname}.{tablename}明細成功");
                    
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = string.Format($"刪除{schemaname}.{tablename}明細失敗");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"刪除{schemaname}.{tablename}明細失敗");

            }
            return response;
        }


        /// <summary>
        /// Returns the generated CREATE TABLE script for one table as a string. This action has no
        /// try/catch, so an exception from the repository is not turned into an error response
        /// here.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_create_table_sql")]
        public async Task<SingleModelResponse<string>> gen_create_table_sqlAsync(string schemaname, string tablename, string filegroup = "PRIMARY")
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            // The file group defaults to PRIMARY and is passed on for the repository to use in the
            // script.
            response.Model = await myRepository.gen_create_table_sqlAsync(schemaname, tablename, filegroup);

            // A result shorter than 20 characters counts as no script. For example, a 15-character
            // result sets the error flag and clears Model. The repository's DidError is not
            // consulted here.
            if (response.Model.Length < 20)
            {
                response.DidError = true;
                response.ErrorMessage = $"產生語法錯誤，請確認是否建立自訂資料表及明細資料";
                response.Message = string.Format($"產生{schemaname}.{tablename}語法錯誤");
                response.Model = null;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = string.Format($"產生{schemaname}.{tablename}語法成功");
            }


            return response;

        }

        /// <summary>
        /// Same as the create-script endpoint, but asks the repository for the recreate form of the
        /// script. It uses the same 20-character rule for deciding failure.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_recreate_table_sql")]
        public async Task<SingleModelResponse<string>> gen_recreate_table_sqlAsync(string schemaname, string tablename, string filegroup = "PRIMARY")
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }


            response.Model = await myRepository.gen_recreate_table_sqlAsync(schemaname, tablename, filegroup);

            if (response.Model.Length < 20)
            {
                response.DidError = true;
                response.ErrorMessage = $"產生語法錯誤，請確認是否建立自訂資料表及明細資料";
                response.Message = string.Format($"產生{schemaname}.{tablename}語法錯誤");
                response.Model = null;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = string.Format($"產生{schemaname}.{tablename}語法成功");
            }

            return response;
        }

        /// <summary>
        /// Runs the table creation in the database instead of returning a script, so it checks the
        /// separate CanExecSql permission.
        /// </summary>
        [HttpGet]
        [Route("api/table/exec_create_table")]
        public async Task<SingleModelResponse<string>> exec_create_tableAsync(string schemaname, string tablename, string filegroup = "PRIMARY")
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanExecSql())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            // Nothing is returned from this call. The outcome is read only from the repository's
            // error flags afterwards.
            await myRepository.exec_create_tableAsync(schemaname, tablename, filegroup);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both Message and ErrorMessage carry the repository's error text.
                response.Message = myRepository.ErrorMessage;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = string.Format($"建立{schemaname}.{tablename}資料表成功");
            }

            return response;
        }


        /// <summary>
        /// Asks the repository to update the table's display name. On success it returns an empty
        /// string as the model.
        /// </summary>
        [HttpGet]
        [Route("api/table/update_cht")]
        public async Task<SingleModelResponse<string>> update_table_cht_nameAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            await myRepository.update_table_cht_nameAsync(schemaname, tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Model = "";
                response.Message = string.Format($"變更{schemaname}.{tablename}中文成功");
            }

            return response;
        }


        /// <summary>
        /// Returns a generated export-to-file SQL script. The terminator, format key, alias and
        /// export-type key are passed to the repository unchanged.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_export_to_file_sql")]
        public async Task<SingleModelResponse<string>> gen_export_to_file_sqlAsync(string schemaname, string tablename, string field_terminator = ",", string file_format_key = "011|C", string table_alias = "tb", string src_export_type_key = "008|T")
        {
            // Only a null alias changes here, to an empty string, so the repository never receives
            // null for it. An explicit empty alias stays empty.
            if (string.IsNullOrEmpty(table_alias)) table_alias = "";

            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            // Success takes the repository's own Message. Failure copies its ErrorMessage into
            // both response fields.
            response.Model = await myRepository.gen_export_to_file_sqlAsync(schemaname, tablename, field_terminator, file_format_key, table_alias, src_export_type_key);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// A longer form of the export-script endpoint. It adds a where condition, last-data
        /// settings, an execution group and a keep-days count.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_hs_export_to_file_sql")]
        public async Task<SingleModelResponse<string>> gen_hs_export_to_file_sqlAsync(string schemaname, string tablename, string field_terminator = ",", string file_format_key = "011|C", string table_alias = "tb", string src_export_type_key = "008|T", string where_condition = "", string last_data_type_key = "009|ALL", string last_data_column_name = "", string exec_group = "", short keep_days = 0)
        {
            if (string.IsNullOrEmpty(table_alias)) table_alias = "";

            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            // Calls the same repository method name as the short export endpoint with the extra
            // arguments. keep_days defaults to 0 when not given.
            response.Model = await myRepository.gen_export_to_file_sqlAsync(schemaname, tablename, field_terminator, file_format_key, table_alias, src_export_type_key, where_condition, last_data_type_key, last_data_column_name, exec_group, keep_days);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Returns a generated MERGE script. The import-mode key is passed through as given, with a
        /// default when omitted.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_merge_sql")]
        public async Task<SingleModelResponse<string>> gen_merge_sqlAsync(string schemaname, string tablename, string import_mode_key = "042|M")
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.gen_merge_sqlAsync(schemaname, tablename, import_mode_key);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Returns a generated merge script for file input. The caller picks both the import mode
        /// and the file format keys, and the defaults apply when they are omitted.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_file_merge_sql")]
        public async Task<SingleModelResponse<string>> gen_file_merge_sqlAsync(string schemaname, string tablename, string import_mode_key = "002|M", string file_format_key = "011|C")
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.gen_file_merge_sqlAsync(schemaname, tablename, import_mode_key, file_format_key);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Returns a generated script for a temporary copy of the table's structure. Only the
        /// schema and table name are needed.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_create_temp_table_sql")]
        public async Task<SingleModelResponse<string>> gen_create_temp_table_sqlAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.gen_create_temp_table_sqlAsync(schemaname, tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Returns a generated INSERT ... VALUES script. The nullable show_identity flag is passed
        /// through, and it is false when omitted.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_insert_value_sql")]
        public async Task<SingleModelResponse<string>> gen_insert_value_sqlAsync(string schemaname, string tablename, bool? show_identity = false)
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.gen_insert_value_sqlAsync(schemaname, tablename, show_identity);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Returns a generated UPDATE script for the table. The outcome is read from the repository
        /// flags the same way as for the other generators.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_update_value_sql")]
        public async Task<SingleModelResponse<string>> gen_update_value_sqlAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.gen_update_value_sqlAsync(schemaname, tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Returns a generated SELECT script. lang_flag defaults to "e", and a null table_alias
        /// becomes an empty string before the call.
        /// </summary>
        [HttpGet]
        [Route("api/table/gen_select_sql")]
        public async Task<SingleModelResponse<string>> gen_select_sqlAsync(string schemaname, string tablename, string lang_flag = "e", string table_alias = "")
        {
            if (string.IsNullOrEmpty(table_alias)) table_alias = "";
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.gen_select_sqlAsync(schemaname, tablename, lang_flag, table_alias);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Asks the repository's Get_insert_sqlAsync for the table's insert SQL and wraps the
        /// string in the usual response.
        /// </summary>
        [HttpGet]
        [Route("api/table/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.Get_insert_sqlAsync(schemaname, tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Asks the repository's Get_update_sqlAsync for the table's update SQL and wraps the
        /// string in the usual response.
        /// </summary>
        [HttpGet]
        [Route("api/table/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<string>();
            if (!Auth.CanTable())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format($"執行失敗");
                return response;
            }

            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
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

        /// <summary>
        /// Looks up one vw_table_create_ext_sql row by exact schema and table name, using the same
        /// single-lookup pattern as the table lookups above.
        /// </summary>
        [HttpGet]
        [Route("api/Table/CreateTableExtSql")]
        public async Task<SingleModelResponse<vw_table_create_ext_sql>> GetCreateTableExtSqlAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<vw_table_create_ext_sql>();

            var predicate = PredicateBuilder.New<vw_table_create_ext_sql>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            try
            {
                if (!Auth.CanTable())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format($"執行失敗");
                    return response;
                }

                // The model is null when no row matches. The repository's error flag is checked
                // before the message is chosen.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";

                // As in the other single lookups, the repository's row count decides between the
                // found and no-data messages.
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
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format($"查詢{schemaname}.{tablename}失敗");
            }

            return response;
        }
    }
}
