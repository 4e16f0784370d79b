/*
 * Serves HTTP endpoints over column-level table metadata: paged and single lookups, single and
 * bulk insert, full and partial update, delete, two increment operations, a column insertion, and
 * generation of SQL text for table and column changes. Every action follows the same shape: it
 * checks a permission through Auth, makes one or more calls on one shared TableDetailRepository,
 * and then copies that repository's DidError, ErrorMessage and Message into a ListModelResponse or
 * SingleModelResponse. Lookups and SQL-text actions check Auth.CanTable, and actions that write
 * check Auth.CanEditTable. Writes pair a repository operation with a SaveAsync that carries a log
 * text, and the repository flags are read only after both calls finish.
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
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authorize turns away unauthenticated callers before any action runs. Each method then makes
    /// its own finer Auth check on top of this.
    /// </summary>
    [Authorize]
    public class TableDetailController : ApiController
    {
        /// <summary>
        /// Single repository used by every action of this controller instance. Besides running the
        /// queries, it holds the outcome of the latest call in DidError, ErrorMessage and Message.
        /// The actions read these after each call, and some set them directly so that a local
        /// failure goes through the same reporting branch as a repository failure.
        /// </summary>
        TableDetailRepository myRepository;

        /// <summary>
        /// Builds a fresh data context and repository for each controller instance. ASP.NET Web API
        /// creates one controller per request, so the context and the repository's error flags last
        /// for one request only.
        /// </summary>
        public TableDetailController()
        {
            var context = new CommSBPEntities();
            myRepository = new TableDetailRepository(context);
        }

        // GET: api/TableDetail/TableDetailExtList
        [HttpGet]
        [Route("api/TableDetail/TableDetailExtList")]
        public async Task<ListModelResponse<vw_table_view_column_list_ext>> GetListsExtAsync(
            string schemaname = "",
            string tablename = "",
            string columnname = "",
            string keyword = "",
            
            int pageSize = 0,
            int pageNumber = 0,
            bool order_type = true)
        {
            var response = new ListModelResponse<vw_table_view_column_list_ext>();
            try
            {
                // The permission check sits inside the try, so an exception thrown while
                // evaluating it is reported through the catch block instead of escaping the
                // action.
                if (Auth.CanTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }

                // Paging values are copied into the response before the query runs, so they come
                // back to the caller even when the query or the permission check fails afterwards.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Both predicates start from LinqKit's default of true, so a call with no filter
                // parameters queries every row. filterkeyword is kept separate so the keyword
                // columns can be ORed together and then attached to the main filter as one AND
                // term.
                var filter = PredicateBuilder.New<vw_table_view_column_list_ext>(true);
                var filterkeyword = PredicateBuilder.New<vw_table_view_column_list_ext>(true);

                // Each non-empty parameter adds one exact-match AND clause, and null or empty
                // parameters are skipped. For example, schemaname "sales" with an empty tablename
                // filters on the schema only.
                if (string.IsNullOrEmpty(schemaname) == false)
                    filter = filter.And(p => p.schemaname == schemaname);
                if (string.IsNullOrEmpty(tablename) == false)
                    filter = filter.And(p => p.tablename == tablename);
                if (string.IsNullOrEmpty(columnname) == false)
                    filter = filter.And(p => p.columnname == columnname);

                if (string.IsNullOrEmpty(keyword) == false)
                {
                    // The keyword "pk" is reserved and compared after lowering, so "PK" or "Pk"
                    // also selects the rows whose is_pk is nonzero instead of starting a text
                    // search.
                    if (keyword.ToLower() == "pk")
                    {
                        filter = filter.And(p => p.is_pk != 0);
                    }
                    else
                    {
                        // filterkeyword has not been started yet, so LinqKit's first Or replaces
                        // its default true instead of ORing with it; otherwise the group would
                        // match every row. With keyword "id" the group becomes: columnname
                        // contains "id" OR columncname contains "id".
                        filterkeyword = filterkeyword.Or(p => p.columnname.Contains(keyword));
                        filterkeyword = filterkeyword.Or(p => p.columncname.Contains(keyword));
                        // The OR group is added as a single AND term, so the keyword narrows
                        // whatever schema, table and column clauses were set above.
                        filter = filter.And(filterkeyword);
                    }
                    
                }

                // The combined predicate, the paging values and order_type go to the repository.
                // order_type is passed through here without any interpretation.
                response.Model = await myRepository.QueryAsync<vw_table_view_column_list_ext>(pageSize, pageNumber,
                      filter,
                      order_type);

                // A failure recorded by the repository cuts the action short. The repository's own
                // texts are passed on, and TotalRows and PageRows stay unset.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // TotalRows is taken from the repository for the query just run, while PageRows is
                // the number of rows actually in Model. With TotalRows 45 and 5 returned rows, the
                // message reads "Total of records: 45,current of records:5".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
            }
            catch (Exception ex)
            {
                // An exception becomes DidError with the raw exception message. Message is not set
                // here, unlike the single-row actions, which also fill Message with a failure
                // text.
                response.DidError = true;
                response.ErrorMessage = ex.Message;
            }
            return response;
        }

        // GET: api/TableDetail
        [HttpGet]
        public async Task<ListModelResponse<table_detailViewModel>> GetListsAsync(
            string schemaname = "",
            string tablename = "",
            string columnname = "",
            Boolean is_filter = true,
            string keyword = "",
            int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var response = new ListModelResponse<table_detailViewModel>();

            // Set when the keyword starts with '=', which switches the keyword search from
            // substring matching to exact matching on the same columns.
            Boolean is_total_match = false;
            try
            {
                if (Auth.CanTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                var filter = PredicateBuilder.New<table_detailViewModel>(true);
                var filterkeyword = PredicateBuilder.New<table_detailViewModel>(true);

                // Only columnname goes into the predicate. schemaname, tablename and is_filter are
                // handed to the repository call as separate arguments, so this method does not
                // decide how they restrict the rows.
                if (string.IsNullOrEmpty(columnname) == false)
                    filter = filter.And(p => p.columnname == columnname);
                if (string.IsNullOrEmpty(keyword) == false)
                {
                    // The reserved "pk" test runs before the '=' prefix is looked at. As a result,
                    // "PK" selects primary-key columns, while "=pk" falls through to an exact text
                    // match on "pk".
                    if (keyword.ToLower() == "pk")
                    {
                        filter = filter.And(p => p.is_pk != 0);
                    }
                    else
                    {
                        if (keyword.StartsWith("="))
                        {
                            is_total_match = true;
                            // The prefix is removed before the lambdas below are built, and those
                            // lambdas read keyword afterwards. So "=orders" compares the columns
                            // against "orders".
                            keyword = keyword.Substring(1);
                        }

                        if (is_total_match == false)
                        {
                            // This is a substring search over three columns, joined with OR. As in
                            // the extended list, the first Or replaces the starter's default true.
                            // For example, keyword "cust" matches a row whose tablename is
                            // "customer" even when neither of its column names contains "cust".
                            filterkeyword = filterkeyword.Or(p => p.tablename.Contains(keyword));
                            filterkeyword = filterkeyword.Or(p => p.columnname.Contains(keyword));
                            filterkeyword = filterkeyword.Or(p => p.columncname.Contains(keyword));
                        }
                        else
                        {
                            // Exact match on any one of the same three columns. For example,
                            // "=customer" matches tablename "customer" but not "customers".
                            filterkeyword = filterkeyword.Or(p => p.tablename == keyword);
                            filterkeyword = filterkeyword.Or(p => p.columnname == keyword);
                            filterkeyword = filterkeyword.Or(p => p.columncname == keyword);
                        }
                        filter = filter.And(filterkeyword);
                    }
                    
                }

                // Unlike the extended list, this repository overload also receives schemaname,
                // tablename and is_filter alongside the predicate and paging.
                response.Model = await myRepository.QueryAsync<table_detailViewModel>(pageSize, pageNumber,
                      filter,schemaname,tablename,is_filter,
                      order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // Counts are filled only on the success path. Both early returns above leave
                // TotalRows and PageRows unset.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.Message;
            }
            return response;
        }

        // GET: api/TableDetail/TableDetailExtBy
        [HttpGet]
        [Route("api/TableDetail/TableDetailExtBy")]
        public async Task<SingleModelResponse<vw_table_view_column_list_ext>> GetTableDetailExtByColumnnameAsync(string schemaname, string tablename, string columnname)
        {
            var response = new SingleModelResponse<vw_table_view_column_list_ext>();

            // The filter is built before the try and before the permission check, from all three
            // key parts as exact matches. Unlike the list actions, a null parameter is not
            // skipped: it becomes a comparison with null.
            var filter = PredicateBuilder.New<vw_table_view_column_list_ext>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);

            try
            {
                if (Auth.CanTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }
                // The repository result goes straight into Model. Whether a row was found is
                // judged below from the repository's row count, not from Model.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // Success is set explicitly on both outcomes. The message only tells a found row
                // (row count above zero) apart from an empty result, and both carry DidError
                // false.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are formatted through GetException here. Message names the queried
                // table, for example built from "sales.orders" for schemaname "sales" and
                // tablename "orders".
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢{0}.{1}失敗", schemaname, tablename);
            }

            return response;

        }



        /// <summary>
        /// GET: api/TableDetail
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<table_detailViewModel>> GetTableDetailByColumnnameAsync(string schemaname, string tablename, string columnname)
        {
            var response = new SingleModelResponse<table_detailViewModel>();

            // Same key lookup as the extended single action, but against table_detailViewModel,
            // which is the type the write actions below also use.
            var filter = PredicateBuilder.New<table_detailViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);

            try
            {
                if (Auth.CanTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }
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
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢{0}.{1}失敗", schemaname, tablename);
            }

            return response;

        }

        /// <summary>
        /// PUT: api/TableDetail/{schemaname}/{tableName}/{columnname}
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<table_detailViewModel>> UpdateAsync(string schemaname, string tablename, string columnname, table_detailViewModel entity)
        {
            // The key fields from the route overwrite those in the body, so the row addressed by
            // the URL is the one updated, whatever keys the body carries.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;

            var response = new SingleModelResponse<table_detailViewModel>();

            try
            {
                // Writing needs CanEditTable, which is a separate permission from the CanTable
                // check used by the lookups.
                if (Auth.CanEditTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }
                // The update is followed by SaveAsync with a log text naming the key as
                // schema.table.column, for example "sales.orders.id". Both calls must finish
                // before the flags below are read.
                await myRepository.UpdateAsync(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                if (myRepository.DidError == false)
                {
                    // On success the repository's texts are passed through, and the same entity
                    // object that was sent, with its key fields replaced, becomes Model.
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
                // The failure message names the full key of the row that was being updated.
                response.Message = string.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
            }
            return response;
        }

        /// <summary>
        /// PUT: api/TableDetail/IncColumnID
        /// </summary>
        [HttpPut]
        [Route("api/TableDetail/IncColumnID")]
        public async Task<SingleModelResponse<table_detailViewModel>> IncColumnIDdateAsync(string schemaname, string tablename, string columnname, table_detailViewModel entity)
        {
            // As in the full update, the route key replaces the body's key before the repository
            // sees the entity.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;

            var response = new SingleModelResponse<table_detailViewModel>();

            try
            {
                
                if (Auth.CanEditTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }

                // The repository's column-id increment is applied for this entity and then saved
                // under the same log text as an ordinary update. The same entity object is
                // returned as Model on success.
                await myRepository.IncColumnidAsync(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                if (myRepository.DidError == false)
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
                response.Message = string.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
            }
            return response;
        }

        /// <summary>
        /// PUT: api/TableDetail/IncColIndex
        /// </summary>
        [HttpPut]
        [Route("api/TableDetail/IncColIndex")]
        public async Task<SingleModelResponse<table_detailViewModel>> IncColIndexdateAsync(string schemaname, string tablename, string columnname, table_detailViewModel entity)
        {
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;

            var response = new SingleModelResponse<table_detailViewModel>();

            try
            {
                if (Auth.CanEditTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }

                // Same flow as the column-id increment, but it calls IncColIndexAsync. The two
                // actions differ only in which repository method runs.
                await myRepository.IncColIndexAsync(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                if (myRepository.DidError == false)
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
                response.Message = string.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
            }
            return response;
        }
        /// <summary>
        /// PATCH: api/TableDetail/{schemaname}/{tableName}/{columnname}
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<table_detailViewModel>> PatchAsync(string schemaname, string tablename, string columnname, Delta<table_detailViewModel> entity)
        {
            var response = new SingleModelResponse<table_detailViewModel>();

            // The key filter is built once and used twice: first to load the row before patching,
            // and again to read it back after saving.
            var filter = PredicateBuilder.New<table_detailViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);

            table_detailViewModel model = null;
            try
            {
                if (Auth.CanEditTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }
                // The stored row is loaded first, because Delta applies the changes onto an
                // existing object rather than building a new one.
                model = await myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {
                    // Delta.Patch copies only the properties that were present in the request body
                    // onto the loaded model, so any field left out keeps its stored value.
                    entity.Patch(model);
                    await myRepository.UpdateAsync(model);
                    await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    // A missing row is written into the repository's own flags, so it goes through
                    // the shared failure branch below and ends as DidError true with this text.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }


                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so the response shows the stored state
                    // rather than the patched object held in memory.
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
                response.ErrorMessage = ex.GetException();
                // On an exception the response carries no Model, because the re-read below the
                // save is skipped.
                response.Message = string.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
            }

            return response;
        }

        /// <summary>
        /// POST: api/TableDetail 
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<table_detailViewModel>> InsertAsync(table_detailViewModel entity)
        {
            var response = new SingleModelResponse<table_detailViewModel>();

            try
            {

                if (Auth.CanEditTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }

                // A body that could not be bound leaves entity null. That case is recorded as a
                // repository failure instead of being dereferenced.
                if (entity != null)
                {
                    // The key parts are copied out before the insert and are used only to build
                    // the save's log text.
                    var schemaname = entity.schemaname;
                    var tablename = entity.tablename;
                    var columnname = entity.columnname;
                    await myRepository.InsertAsync(entity);

                    await myRepository.SaveAsync(string.Format("新增{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;

                    // After a successful save, the entity that was sent is returned as Model.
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
                // The failure text here names no key.
                response.Message = string.Format("新增失敗");
            }

            return response;
        }

        /// <summary>
        /// POST: api/TableDetail/AddList
        /// </summary>
        [HttpPost]
        [Route("api/TableDetail/AddList")]
        public async Task<ListModelResponse<table_detailViewModel>> InsertTableAsync(IEnumerable<table_detailViewModel> entity)
        {
            var response = new ListModelResponse<table_detailViewModel>();

            try
            {

                if (Auth.CanEditTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }

                // The whole collection goes to the repository in one call and is committed by a
                // single SaveAsync that takes no log text.
                if (entity != null)
                {
                    await myRepository.InsertTableAsync(entity);

                    await myRepository.SaveAsync();
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "資料來源格式錯誤";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // A non-empty repository Message after success is treated as a warning and
                    // appended to the fixed success text. The caller therefore learns that the
                    // rows were added and also sees the notice.
                    if (string.IsNullOrEmpty(myRepository.Message))
                    {
                        response.Message =  string.Format("新增成功");
                    }
                    else
                    {
                        response.Message = string.Format("新增成功-警告：{0}", myRepository.Message);
                    }
                        
                    response.Model = entity;
                    // TotalRows is the count of the submitted items, not a count read back from
                    // the store. For example, posting 12 items reports 12.
                    response.TotalRows = entity.Count();
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    // On failure the repository's Message is replaced by a fixed failure text, and
                    // the detail is kept only in ErrorMessage.
                    response.Message = string.Format("新增失敗");
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("新增失敗");
            }

            return response;
        }

        /// <summary>
        /// DELETE: api/TableDetail/{schemaname}/{tableName}/{columnname}
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<table_detailViewModel>> DeleteAsync(string schemaname, string tablename, string columnname)
        {
            var response = new SingleModelResponse<table_detailViewModel>();

            var filter = PredicateBuilder.New<table_detailViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);

            table_detailViewModel model = null;

            try
            {
                if (Auth.CanEditTable() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }
                // The row is loaded first so it can be passed to DeleteAsync and then returned to
                // the caller after it is removed.
                model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    await myRepository.SaveAsync(string.Format("刪除{0}.{1}.{2}", schemaname, tablename, columnname));
                }
                else
                {
                    // Deleting a key that does not exist is not treated as an error. DidError is
                    // forced to false and Message is set, so the response succeeds with a null
                    // Model, and callers must check Model to tell a real delete from a missing
                    // row.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // model is the object loaded before deletion, so the response carries the
                    // deleted row's last values.
                    response.Model = model;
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
                response.Message = string.Format("刪除{0}.{1}.{2}失敗", schemaname, tablename, columnname);
            }
            return response;
        }


        // GET: api/TableDetail/get_insert_sql
        [HttpGet]
        [Route("api/TableDetail/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename, string columnname)
        {
            var response = new SingleModelResponse<string>();

            // The SQL-text actions need only CanTable, because they return generated text and call
            // no SaveAsync.
            if (Auth.CanTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }
            // The text for one column comes from the repository and is placed in Model. This
            // method only returns it and does not run it.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname,tablename,columnname);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure both ErrorMessage and Message carry the repository's ErrorMessage.
                // Model keeps whatever the repository returned, since it was assigned before the
                // check.
                response.Message = myRepository.ErrorMessage;
                return response;
            }

            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;


            return response;

        }


        // GET: api/TableDetail/get_update_sql
        [HttpGet]
        [Route("api/TableDetail/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename, string columnname)
        {
            var response = new SingleModelResponse<string>();

            if (Auth.CanTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }

            // Same flow as the insert-SQL action, but it produces the update statement text for
            // one column.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname, tablename, columnname);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                return response;
            }

            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;


            return response;

        }

        // GET: api/TableDetail/get_table_insert_sql
        [HttpGet]
        [Route("api/TableDetail/get_table_insert_sql")]
        public async Task<SingleModelResponse<string>> get_table_InsertSQLAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<string>();

            if (Auth.CanTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }
            // Table-level variant of the insert text: only schemaname and tablename are passed,
            // with no column.
            response.Model = await myRepository.get_table_insert_sqlAsync(schemaname, tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                return response;
            }

            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;


            return response;

        }


        // GET: api/TableDetail/get_table_update_sql
        [HttpGet]
        [Route("api/TableDetail/get_table_update_sql")]
        public async Task<SingleModelResponse<string>> get_Table_UpdateSQLAsync(string schemaname, string tablename)
        {
            var response = new SingleModelResponse<string>();

            if (Auth.CanTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }
            // Table-level variant of the update text, also passed only schema and table.
            response.Model = await myRepository.get_table_update_sqlAsync(schemaname,tablename);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
                return response;
            }

            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;


            return response;

        }

        [HttpGet]
        [Route("api/TableDetail/get_drop_column_sql")]
        public SingleModelResponse<string> get_drop_column_sql(string schemaname, string tablename,string columnname)
        {
            var response = new SingleModelResponse<string>();

            if (Auth.CanTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }
            // This variant is synchronous: the repository call is not awaited, and success and
            // failure share a single return through an if-else instead of an early return.
            response.Model = myRepository.get_drop_column_sql(schemaname, tablename,columnname);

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

        [HttpGet]
        [Route("api/TableDetail/get_change_column_sql")]
        public SingleModelResponse<string> get_change_column_sql(string schemaname, string tablename, 
            string columnname,string data_type, string is_nullable, string default_value)
        {
            var response = new SingleModelResponse<string>();

            if (Auth.CanTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }

            // A null or empty default_value is normalized to the empty string, so the repository
            // never receives null for it. data_type and is_nullable are passed on as given,
            // including null.
            if (string.IsNullOrEmpty(default_value))
            {
                default_value = "";
            }
            response.Model = myRepository.get_change_column_sql(schemaname, tablename,
                columnname,data_type,is_nullable,default_value);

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

        [HttpGet]
        [Route("api/TableDetail/get_add_column_sql")]
        public SingleModelResponse<string> fn_gen_add_column_sql(string schemaname, string tablename,
            string columnname, string data_type, string is_nullable, string default_value, 
            string columncname,string memo)
        {
            var response = new SingleModelResponse<string>();

            if (Auth.CanTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }

            // The three optional texts default_value, columncname and memo are each normalized
            // from null to empty before generation. schemaname through is_nullable are passed on
            // without any check.
            if (string.IsNullOrEmpty(default_value))
                default_value = "";

            if (string.IsNullOrEmpty(columncname))
                columncname = "";

            if (string.IsNullOrEmpty(memo))
                memo = "";

            // All eight values go to the repository in this order. The generated text becomes
            // Model even when the flags report failure.
            response.Model = myRepository.fn_gen_add_column_sql(schemaname, tablename,
                columnname, data_type, is_nullable, default_value,columncname,memo);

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

        [HttpGet]
        [Route("api/TableDetail/InsertColumn")]
        public async Task<SingleModelResponse<string>> InsertColumnAsync(string schemaname,string tablename,string code_type="057")
        {
            var response = new SingleModelResponse<string>();
            // This action writes through SaveAsync, so it is gated by CanEditTable rather than the
            // CanTable check used by the other SQL-related actions.
            if (Auth.CanEditTable() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                return response;
            }

            // Model is always the empty string for this action. Its outcome is reported only
            // through DidError, ErrorMessage and Message.
            response.Model = "";
             // code_type defaults to "057" and is handed to the repository unchanged. The insert
             // and its save run in order, with a log text naming the schema and table, and the
             // flags are read only after both calls.
             await myRepository.InsertColumnAsync(schemaname,tablename,code_type);
             await myRepository.SaveAsync(string.Format("插入{0}.{1}欄位", schemaname, tablename));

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
    }
}
