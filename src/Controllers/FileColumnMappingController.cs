/*
 * Serves read, update and patch endpoints for file column mapping rows, each row addressed by
 * schema name, table name and column name. Each action reads the login user, builds a new
 * repository over the controller's shared context, checks a permission (CanBatch for reads,
 * CanEditBatch for writes) and then calls the repository. Because the repository signals failure
 * through its DidError, ErrorMessage and Message properties rather than by throwing, every action
 * copies those flags into the response after the call. The response is serialized into the log at
 * Error level on failure and Warn level on success, and the repository is closed before returning.
 */
using LinqKit;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// File column mapping Api controller
    /// </summary>
    [Authorize]
    public class FileColumnMappingController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new instance at the start of every action, so it only ever holds the
        /// repository of the action currently running.
        /// </summary>
        FileColumnMappingRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all actions on the instance share one context.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the
        /// repository.
        /// </summary>
        string loginUserName;
        string repository_name = "FileColumnMapping";
        /// <summary>
        /// Stamped on every response and passed to every WriteNLog call as the controller name.
        /// </summary>
        string Controller = "FileColumnMapping";

        /// <summary>
        /// Constructor
        /// </summary>
        public FileColumnMappingController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Search list api
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<file_column_mappingViewModel>> GetListsAsync(string schemaname = "", string tablename = "", string columnname = "", int pageSize = 0, int pageNumber = 0)
        {
            // The action name goes to the repository, the response and each log entry, so it must
            // match the method if logs are to be traced back.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileColumnMappingRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_column_mappingViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The permission check sits inside the try, so an exception thrown by Auth is
                // handled by the catch below like any other failure.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // New(true) starts from an always-true expression, so with no filters every row
                // matches, and each non-empty argument is ANDed on. For example, schemaname "a"
                // and columnname "b" give schemaname == "a" AND columnname contains "b".
                var PredBuilder = PredicateBuilder.New<file_column_mappingViewModel>(true);

                if (!string.IsNullOrEmpty(schemaname))
                {
                    PredBuilder = PredBuilder.And(p => (p.schemaname == schemaname));
                }
                if (!string.IsNullOrEmpty(tablename))
                {
                    PredBuilder = PredBuilder.And(p => (p.tablename == tablename));
                }
                if (!string.IsNullOrEmpty(columnname))
                {
                    // The column name is a substring match, while schema and table names must
                    // match exactly.
                    PredBuilder = PredBuilder.And(p => (p.columnname.Contains(columnname)));
                }

                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, PredBuilder, false);

                // Failures are reported through repository flags rather than exceptions, so they
                // must be checked here. Otherwise the row counts below would be read from a failed
                // query.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the count the repository reports for the query. PageRows is the
                // number of items actually returned in this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
            }
            catch (Exception ex)
            {
                // Only the exception's own message is recorded here, and Message keeps whatever
                // value it had before.
                response.DidError = true;
                response.ErrorMessage = ex.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Failure paths have already logged and closed the repository. This guard makes only
            // the success path log at Warn and close, so Close runs once per request.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Get Single row by schemaname、tablename and columnname
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<file_column_mappingViewModel>> GetAsync(string schemaname, string tablename, string columnname)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileColumnMappingRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_column_mappingViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // All three keys are exact matches, so at most the single addressed row is expected.
            // The predicate is built before the permission check.
            ExpressionStarter<file_column_mappingViewModel> predicate = PredicateBuilder.New<file_column_mappingViewModel>(true);
            predicate = predicate.And(p => p.schemaname == schemaname);
            predicate = predicate.And(p => p.tablename == tablename);
            predicate = predicate.And(p => p.columnname == columnname);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Model can be null when no row matches. That case is not treated as an error.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                // Whether the found or not-found message is used depends on the repository's row
                // count, not on whether Model is null.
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
                response.ErrorMessage = util.GetException(ex);
                // The failure message names only the schema and the table, not the column.
                response.Message = string.Format("查詢{0}.{1}失敗", schemaname, tablename);
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Update single entity
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<file_column_mappingViewModel>> UpdateAsync(string schemaname, string tablename, string columnname, file_column_mappingViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The request body is logged at Info level before the permission check, so denied
            // requests are logged too.
            var NLogJson = Newtonsoft.Json.JsonConvert.SerializeObject(entity);
            WriteNLog(nlog_type.Info, Controller, action, NLogJson);
            myRepository = new FileColumnMappingRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_column_mappingViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route keys overwrite any keys in the body, so the row that gets updated is
            // always the one addressed by the URL.
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.columnname = columnname;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // UpdateAsync stages the change and SaveAsync commits it, passing a description
                // built from the three keys. Both must run, in this order.
                await myRepository.UpdateAsync(entity);
                await myRepository.SaveAsync($"更新{schemaname}.{tablename}.{columnname}");

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;

                    // The entity is returned as it was sent, with the route keys applied. It is
                    // not re-read from the database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Patch single entity
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="columnname"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<file_column_mappingViewModel>> PatchAsync(string schemaname, string tablename, string columnname, Delta<file_column_mappingViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper is serialized as is for the Info log, before any permission check.
            var NLogJson = Newtonsoft.Json.JsonConvert.SerializeObject(entity);
            WriteNLog(nlog_type.Info, Controller, action, NLogJson);
            myRepository = new FileColumnMappingRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_column_mappingViewModel>();
            response.Controller = Controller;
            response.Action = action;
            ExpressionStarter<file_column_mappingViewModel> filter = PredicateBuilder.New<file_column_mappingViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.columnname == columnname);
            file_column_mappingViewModel thesingle = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current row is loaded first, because Delta.Patch copies only the properties
                // present in the request onto an existing object.
                thesingle = await myRepository.SingleOrDefaultAsync(filter);
                if (thesingle != null)
                {
                    // After Patch, thesingle holds the stored values merged with the changes from
                    // the request. It is then staged with Update and committed with SaveAsync.
                    entity.Patch(thesingle);
                    myRepository.Update(thesingle);
                    await myRepository.SaveAsync($"更新{schemaname}.{tablename}.{columnname}");
                }
                else
                {
                    // A missing row is recorded on the repository's own error flags. That lets the
                    // shared check below report it the same way as a failure from the save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after the save, so Model shows the values as stored
                    // rather than the patched object in memory.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}.{1}.{2}失敗", schemaname, tablename, columnname);
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }

}
