/*
 * Serves a Web API over file_export_hk_tableViewModel records: a filtered, paged list, a
 * single-row lookup, a full update, a partial patch, an insert and a delete. Each action creates a
 * FileExportHKTableRepository over the controller's shared CommSBPEntities context. Reads check
 * Auth.CanBatch and writes check Auth.CanEditBatch, and each action builds a LinqKit predicate
 * from its arguments. Single-row actions identify a row by six fields: exec_file_seq, schemaname,
 * tablename, db_conn_id, parameter_column_group and src_export_type_key. Repository failures
 * arrive through its DidError, ErrorMessage and Message properties and exceptions are caught; both
 * are copied into a response envelope, and every path leaving a try block logs that envelope and
 * closes the repository.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData;
using SBPBatchSettingData.Repository ;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using System.Web.Http.OData;
using LinqKit;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Authentication is enforced by this attribute. Beyond that, each action checks a batch
    /// permission through Auth before touching data.
    /// </summary>
    [Authorize]
    public class FileExportHKTableController : BaseApiController 
    {
        /// <summary>
        /// Reassigned at the start of every action. It is kept as a field so the catch blocks and
        /// the trailing success block can call Close on the same instance.
        /// </summary>
        private FileExportHKTableRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all actions on one instance share the same context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the repository
        /// constructor.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to every repository as its name. The Controller field below holds the same text
        /// and is copied into response.Controller and into each log entry.
        /// </summary>
        private string repository_name = "FileExportHKTable";
        private string Controller = "FileExportHKTable";

        public FileExportHKTableController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 依條件查詢清單
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="filename"></param>
        /// <param name="src_export_type_key"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <returns> 
        /// {
        ///  "Action": "GetListsAsync",
        ///  "Controller": "FileExportHKTable",
        ///  "DidError": false,
        ///  "ErrorMessage": "",
        ///  "Message": "Total of records: 2,current of records:2",
        ///  "PageNumber": 1,
        ///  "PageRows": 2,
        ///  "PageSize": 30,
        ///  "TotalRows": 2
        /// }  
        /// </returns>
        [HttpGet]
        public async Task<ListModelResponse<file_export_hk_tableViewModel>> GetListsAsync(
                long? exec_file_seq = null ,
                string schemaname="",
                string tablename="",  
                string filename="",
                string src_export_type_key = "",
                int pageSize = 0, 
                int pageNumber = 0)
        {
            // The action name labels the response, each log entry and the repository.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Built before the try so that the catch block can close it.
            myRepository = new FileExportHKTableRepository(drarovioDbContext, loginUserName,repository_name,action); //初使化Repository
            ListModelResponse<file_export_hk_tableViewModel> response = new ListModelResponse<file_export_hk_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs only the read permission CanBatch. A refusal returns the envelope
                // with DidError set, and the repository is closed here because the early return
                // skips the trailing success block.
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging arguments are echoed back unchanged and passed straight to
                // QueryAsync. Their defaults of 0 are not adjusted here.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Starting from an always-true predicate means that every row matches when no
                // filter arguments are given, and each supplied argument narrows it with And. For
                // example, schemaname "dbo" and tablename "ORD" give p => true && p.schemaname ==
                // "dbo" && p.tablename.Contains("ORD").
                var filter = PredicateBuilder.New<file_export_hk_tableViewModel>(true);

                // A null exec_file_seq adds no condition; any other value must match exactly.
                if (exec_file_seq != null)
                {
                    filter = filter.And(p => p.exec_file_seq == exec_file_seq);  
                } 

                // schemaname is compared exactly, while tablename, filename and
                // src_export_type_key below use Contains for substring matching. In every case an
                // empty or null string skips the condition.
                if (!string.IsNullOrEmpty(schemaname))
                {
                    filter = filter.And(p => p.schemaname == schemaname);  
                } 

                if (!string.IsNullOrEmpty(tablename))
                {
                    filter = filter.And(p => p.tablename.Contains(tablename));  
                } 


                if (!string.IsNullOrEmpty(filename))
                {
                    filter = filter.And(p => p.filename.Contains(filename));  
                } 


                if (!string.IsNullOrEmpty(src_export_type_key))
                {
                    filter = filter.And(p => p.src_export_type_key.Contains(src_export_type_key));
                } 


                // The repository applies paging and the combined predicate, and the page it
                // returns becomes Model.
                response.Model = await myRepository.QueryAsync(pageSize,pageNumber,filter,true);

                // The repository signals failure through DidError rather than by throwing. The
                // flag is therefore checked straight after the call, and this error path closes
                // the repository before returning.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count, while PageRows counts only the rows
                // in this page. With 45 total rows and a page of 30, the message reads "Total of
                // records: 45,current of records:30".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",response.TotalRows,response.PageRows);
                }
                else
                {
                    // Zero rows is not an error. DidError stays false, so the trailing success
                    // block logs the result and closes the repository.
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception e)
            {
                // Any exception becomes an error envelope carrying util.GetException's text.
                // DidError is now true, so the trailing block is skipped and the repository must
                // be closed here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                //--NLOG
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success paths reach this block with DidError false, and they have not
            // closed the repository yet. The success envelope is logged at Warn level.
            if (response.DidError == false)
            {
                //--NLOG
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;  
        } 



        /// <summary>
        /// 依序號查詢單筆
        /// </summary>
        /// <param name="exec_file_seq"></param> 
        [HttpGet]
        public async Task<SingleModelResponse<file_export_hk_tableViewModel>> GetAsync(long exec_file_seq , string schemaname ,string tablename,string db_conn_id, string parameter_column_group , string src_export_type_key)
        {
            // Looks up one row by all six key fields.
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportHKTableRepository(drarovioDbContext, loginUserName,repository_name,action); //初使化Repository
            SingleModelResponse<file_export_hk_tableViewModel> response = new SingleModelResponse<file_export_hk_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter is built before the try and compares all six arguments with ==. That
            // includes tablename, which the list action matches by substring.
            var filter = PredicateBuilder.New<file_export_hk_tableViewModel>(true); 
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);   
            filter = filter.And(p => p.schemaname == schemaname);  
            filter = filter.And(p => p.tablename == tablename);  
            filter = filter.And(p => p.db_conn_id == db_conn_id);  
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);  
            filter = filter.And(p => p.src_export_type_key == src_export_type_key);  
            try
            {
                if (Auth.CanBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Only the read permission is checked above. The matching row, if any, becomes
                // Model.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's GetTotalRows, not on whether Model is
                // null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                //--NLOG
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                //--NLOG
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        } 

        [HttpPut]
        public async Task<SingleModelResponse<file_export_hk_tableViewModel>> UpdateAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, file_export_hk_tableViewModel entity)
        {
            // The request body is logged at Info level before the repository exists, so it is
            // recorded even when the permission check later refuses the call.
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // --NLOG
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportHKTableRepository(drarovioDbContext, loginUserName,repository_name,action); //初使化Repository
            SingleModelResponse<file_export_hk_tableViewModel> response = new SingleModelResponse<file_export_hk_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key values from the URL overwrite those in the body, so the update targets the
            // row named by the URL whatever keys the body carries. The body must be present,
            // because these assignments run before the try.
            entity.exec_file_seq = exec_file_seq;
            entity.schemaname = schemaname;
            entity.tablename = tablename;
            entity.db_conn_id = db_conn_id;
            entity.parameter_column_group = parameter_column_group;
            entity.src_export_type_key = src_export_type_key;

            try
            {
                // Writes need CanEditBatch, which is checked separately from the read permission.
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update is followed by SaveAsync, which receives a description built from the
                // key. For exec_file_seq 5, schemaname "dbo", tablename "T1", db_conn_id "c1",
                // parameter_column_group "g1" and src_export_type_key "k1", the text is
                // "更新5-dbo.T1-c1-g1-k1".
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key));
                // On success, Model is the entity as sent with its key overwritten, not a fresh
                // read from the database.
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
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                // The failure message repeats the key in the same layout as the save description.
                response.Message = string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}失敗",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key);
                //--NLOG
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                //--NLOG
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        } 


        [HttpPatch]
        public async Task<SingleModelResponse<file_export_hk_tableViewModel>> PatchAsync(long exec_file_seq, string schemaname, string tablename, string db_conn_id, string parameter_column_group, string src_export_type_key, Delta<file_export_hk_tableViewModel> entity)
        {
            // The Delta carries only the properties present in the request body. Unlike
            // UpdateAsync, this action therefore loads the stored row first and changes just those
            // properties.
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // --NLOG
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileExportHKTableRepository(drarovioDbContext, loginUserName,repository_name,action); //初使化Repository
            SingleModelResponse<file_export_hk_tableViewModel> response = new SingleModelResponse<file_export_hk_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The same exact six-field key filter is used here, and it is reused after saving to
            // read the row back.
            var filter = PredicateBuilder.New<file_export_hk_tableViewModel>(true); 
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);   
            filter = filter.And(p => p.schemaname == schemaname);  
            filter = filter.And(p => p.tablename == tablename);  
            filter = filter.And(p => p.db_conn_id == db_conn_id);  
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);  
            filter = filter.And(p => p.src_export_type_key == src_export_type_key);  

            file_export_hk_tableViewModel vmData = null;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The current row is loaded so that Patch has an original to write onto.
                vmData = await myRepository.SingleOrDefaultAsync(filter); 

                if (vmData != null)
                {
                    // Patch copies the changed properties from the Delta onto vmData, and Update
                    // and SaveAsync then persist it.
                    entity.Patch(vmData);  
                    myRepository.Update(vmData); 
                    await myRepository.SaveAsync(string.Format("更新{0}-{1}.{2}-{3}-{4}-{5}",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key));
                }
                else
                {
                    // A missing row is turned into a repository error by hand so that it takes the
                    // shared error branch below. Message stays as the repository left it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
 
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is re-read with the same key filter, so the response shows the stored
                    // row after the patch rather than the Delta.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                // Unlike UpdateAsync, the failure message here carries no key.
                response.Message = string.Format("更新失敗");
                //--NLOG
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false)
            {
                //--NLOG
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        [HttpPost]
        public async Task<SingleModelResponse<file_export_hk_tableViewModel>> InsertAsync(file_export_hk_tableViewModel entity)
        {
            // The whole record comes from the request body; no key arguments are taken.
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // --NLOG
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileExportHKTableRepository(drarovioDbContext, loginUserName,repository_name,action); //初使化Repository
            SingleModelResponse<file_export_hk_tableViewModel> response = new SingleModelResponse<file_export_hk_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body is recorded as a repository error, so it flows through the same
                // error branch as a failed save.
                if (entity != null)
                {
                    // InsertAsync adds the entity and SaveAsync commits it. The save description
                    // holds only exec_file_seq; for example, a sequence of 5 gives "新增5".
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}",entity.exec_file_seq));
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
                    // Model is the posted entity itself, not a re-read of the stored row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
               //--NLOG
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                //--NLOG
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        [HttpDelete]
        public async Task<SingleModelResponse<file_export_hk_tableViewModel>> DeleteAsync(long exec_file_seq , string schemaname , string tablename, string db_conn_id, string parameter_column_group , string src_export_type_key)
        {
            // Deletes the row that matches all six key fields. A missing row counts as success,
            // not as an error.
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileExportHKTableRepository(drarovioDbContext, loginUserName,repository_name,action); //初使化Repository
            SingleModelResponse<file_export_hk_tableViewModel> response = new SingleModelResponse<file_export_hk_tableViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The exact six-field filter is built before the try, as in GetAsync.
            var filter = PredicateBuilder.New<file_export_hk_tableViewModel>(true); 
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);   
            filter = filter.And(p => p.schemaname == schemaname);  
            filter = filter.And(p => p.tablename == tablename);  
            filter = filter.And(p => p.db_conn_id == db_conn_id);  
            filter = filter.And(p => p.parameter_column_group == parameter_column_group);  
            filter = filter.And(p => p.src_export_type_key == src_export_type_key);  
            try
            {
                if (Auth.CanEditBatch() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                
                // The row is loaded first so that the repository deletes that record and the
                // response can return it.
                var entity = await myRepository.SingleOrDefaultAsync(filter); 
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}.{2}-{3}-{4}-{5}",exec_file_seq,schemaname,tablename,db_conn_id,parameter_column_group,src_export_type_key));
                }
                else
                {
                    // When nothing matches, DidError is forced to false and Model ends up null.
                    // The caller gets a success envelope with the no-data message, and the
                    // trailing block logs the result and closes the repository.
                    myRepository.DidError = false; //查無刪除
                    myRepository.Message = "查無資料";
                }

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
                    //--NLOG
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                // Exceptions from the lookup, the delete or the save all end here with a generic
                // message.
                response.Message = string.Format("刪除失敗");
                //--NLOG
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // As in the other actions, only success paths reach this block with the repository
            // still open.
            if (response.DidError == false)
            {
                //--NLOG
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
