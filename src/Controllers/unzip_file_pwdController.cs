/*
 * Serves HTTP endpoints that list, read, replace, partially update, insert and delete
 * unzip_file_pwdViewModel records keyed by exec_file_seq. It also has two GET routes that return
 * SQL text the repository builds for one record. Every action follows the same path: read the
 * login name, build a fresh UnzipFilePwdRepository over the controller's shared CommSBPEntities
 * context, check permission through Auth, call the repository, then copy its DidError,
 * ErrorMessage and Message into a response envelope stamped with the controller and action names.
 * Failures are logged at Error and completed calls at Warn, each as a serialized response, and
 * each branch closes the repository before it returns.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Threading.Tasks;
using LandeTo.Responses;
using System.Web.Http.OData;
using LinqKit;


using Newtonsoft.Json;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API rejects requests without an authenticated user before any action here runs; the
    /// finer read and edit checks through Auth happen inside each action.
    /// </summary>
    [Authorize]
    public class UnzipFilePwdController : BaseApiController
    {

        #region Define
        /// <summary>
        /// Replaced at the start of every action, because the repository constructor takes the
        /// current user and the action name; each branch of the action closes it before returning.
        /// </summary>
        private SBPBatchSettingData.Repository.UnzipFilePwdRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all actions on one instance work over the same context object.
        /// </summary>
        SBPBatchSettingData.Models.CommSBPEntities sbpDbContext;
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed straight to the
        /// repository constructor.
        /// </summary>
        String loginUserName;
        /// <summary>
        /// Passed as the repository name argument to every UnzipFilePwdRepository this controller
        /// creates.
        /// </summary>
        string repository_name = "UnzipFilePwd";
        /// <summary>
        /// Copied into each response's Controller property and passed to every WriteNLog call,
        /// leading space included, exactly as written.
        /// </summary>
        string Controller = " UnzipFilePwd";
        #endregion

        public UnzipFilePwdController()
        {
         
            // Only the context is created here; the repository needs the user and action name,
            // which are known only inside an action, so it is built there.
            sbpDbContext = new SBPBatchSettingData.Models.CommSBPEntities();
        
        }

        #region Public Function
        /// <summary>
        /// 取得全部，可設定pageSize,不設定則為全部資料
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>> GetListsAsync(int pageSize = 0, int pageNumber = 0)
        {
            //檢查權限
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel> response = new ListModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Reading needs CanBatch, while the write actions below need CanEditBatch; on
                // denial the response carries fixed texts, no model, and the repository is closed
                // before the early return.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The requested paging values are echoed back before the query runs, so they
                // appear in the response even when the query later fails.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // PredicateBuilder.New(true) starts from a predicate that accepts every row and
                // nothing is added to it, so only paging limits what the repository returns.
                var searchPredicate = PredicateBuilder.New<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>(true);


                //查詢將資料反應至資料模型
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber,searchPredicate);
                // The repository reports failure through DidError rather than by throwing, so this
                // flag must be checked after each repository call; its texts are passed through
                // unchanged.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //檢查資料
                response.TotalRows = myRepository.GetTotalRows();
                // PageRows counts the rows in this page, while TotalRows comes from the
                // repository's own count.
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    // For example, a total of 25 with a page of 10 rows gives the message Total of
                    // records: 25,current of records:10.
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query or the counting lands here; setting DidError true
                // keeps the closing check below from logging and closing a second time.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                // Completed calls are logged at Warn with the whole serialized response, model
                // included.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Reads the single record whose exec_file_seq equals id; the filter is built before the
        /// try block, starting from true and adding one And condition.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>> GetAsync(Int64 id)
        {
             

            //檢查權限
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>(true);
             
            filter = filter.And(p  => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                //查詢將資料反應至資料模型
                response.Model = await myRepository.SingleOrDefaultAsync(filter);

                // Same pattern as the list action: a repository-reported failure is copied into
                // the response and ends the call early.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //檢查資料
                response.DidError = false;
                response.ErrorMessage = "";
                // The success text follows the repository's row count rather than whether Model is
                // null, so the message depends on what GetTotalRows reports after
                // SingleOrDefaultAsync.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢成功");
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Replaces a record with the body the client sent; the body is logged at Info before the
        /// repository exists, so the request is recorded even if permission is denied later.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>> UpdateAsync(Int64 id, SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel entity)
        {
             

            //檢查權限
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any exec_file_seq in the body, so the key in the URL decides
            // which record is updated.
            entity.exec_file_seq = id;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only stages the change; nothing is committed until SaveAsync, which
                // receives a description such as 更新42 for id 42.
                myRepository.Update(entity);


                //送出更新資料
                await myRepository.SaveAsync(String.Format("更新{0}", id));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The model returned is the entity as sent with the route id applied, not a
                    // fresh read from the database.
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // The failure text names the id, for example 更新42失敗 for id 42.
                response.Message = String.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Partial update: only properties present in the Delta body change; the stored record is
        /// read, patched, saved and then read again for the response.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>> PatchAsync(Int64 id, Delta<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel> entity)
        {
            

            //檢查權限
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;


            //定義條件
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>(true);
             
            // The key comes only from the route id; this filter is used both to load the original
            // record and to read it back after saving.
            filter = filter.And(p => p.exec_file_seq == id);

            SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel SBPBatchSettingOriginalData = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                //取得原始資料
                SBPBatchSettingOriginalData = await myRepository.SingleOrDefaultAsync(filter);

                // A missing record is turned into a repository error (查無資料異常), so the shared error
                // branch below reports it and Patch is never called on null.
                if (SBPBatchSettingOriginalData != null)
                {
                    
                    //資料轉換更新 (確保KEY不被異動)
                    entity.Patch(SBPBatchSettingOriginalData);
                    // Delta.Patch copies only the properties the client sent onto the loaded
                    // object, so unsent fields keep their stored values when Update stages the
                    // whole object.
                    myRepository.Update(SBPBatchSettingOriginalData);

                    //送出更新資料
                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }



                // This one check covers both the not-found case set above and any failure
                // SaveAsync reports.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Reading the record again after saving makes the response show what the
                    // repository now returns rather than the patched object held in memory.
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        

        

        /// <summary>
        /// Adds a new record from the body; a null body does not throw here but is reported through
        /// the repository flags as 查無資料來源資料.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>> InsertAsync(  SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel entity)
        { 

            //檢查權限
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                if (entity != null)
                {
                    // Insert stages the entity; SaveAsync then commits it with a description built
                    // from the entity's exec_file_seq as it stands when the call is made.
                    myRepository.Insert(entity);

                    //送出更新資料
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));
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
                    // The model returned is the same entity object that was passed to Insert.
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                // Unlike the update action, this failure text does not include a key.
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Deletes the record whose exec_file_seq equals id and returns the deleted row as the
        /// model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>> DeleteAsync(Int64 id)
        {
             

            //檢查權限
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel> response = new SingleModelResponse<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>();
            response.Controller = Controller;
            response.Action = action;


            //宣告變數
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.unzip_file_pwdViewModel>(true);
             
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The row is loaded first because DeleteAsync takes the object itself, not the
                // key.
                var SBPBatchSettingOriginalData = await myRepository.SingleOrDefaultAsync(filter);

                if (SBPBatchSettingOriginalData != null)
                {
                    await myRepository.DeleteAsync(SBPBatchSettingOriginalData);
                    // Deletion is committed only by SaveAsync, described as 刪除42 for id 42.
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }
                else
                {
                    // A missing record is not an error here: DidError stays false, the message
                    // becomes 查無資料, and the response succeeds with a null model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // On success the repository's ErrorMessage is copied as is, unlike the other
                    // actions, which set an empty string.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = SBPBatchSettingOriginalData;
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        #endregion


        #region Custom Function


        //取得insert sql
        [HttpGet]
        [Route("api/UnzipFilePwd/get_insert_sql/{exec_file_seq}")]
        public SingleModelResponse<string> getInsertSQL (Int64 exec_file_seq)
        {
            //檢查權限
            string action = "getInsertSQL";
            // Returns SQL text the repository builds for the record with this exec_file_seq; the
            // method is synchronous and has no try block, so only failures the repository reports
            // through DidError become an error response here.
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //執行
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Producing the SQL needs only the read permission CanBatch, not CanEditBatch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Model takes whatever string get_insert_sql returns, including on failure, because it
            // is assigned before DidError is checked.
            response.Model = myRepository.get_insert_sql(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                // Success resets the error text and passes the repository's message through.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                // Logged at Warn with the generated SQL inside the serialized response.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        //取得update sql
        [HttpGet]
        [Route("api/UnzipFilePwd/get_update_sql/{exec_file_seq}")]
        public SingleModelResponse<string> getUpdateSQL(Int64 exec_file_seq)
        {
            //檢查權限
            string action = "getUpdateSQL";
            // Same flow as getInsertSQL, but asks the repository for update SQL for the given
            // exec_file_seq.
            loginUserName = GetLoginUserName();
            myRepository = new SBPBatchSettingData.Repository.UnzipFilePwdRepository(sbpDbContext, loginUserName, repository_name, action);

            //執行
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // As with the insert SQL route, the read permission is enough.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Assigned before DidError is checked, so a failed call still carries the returned
            // value in Model.
            response.Model = myRepository.get_update_sql(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            //執行狀態在確認close
            if (!response.DidError)
            {
                // Completed calls close the repository here, once, after logging the response at
                // Warn.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }


        #endregion





    }
}
