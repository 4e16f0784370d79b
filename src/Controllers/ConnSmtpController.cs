/*
 * Exposes HTTP endpoints to list, read, replace, patch, insert and delete conn_smtpViewModel
 * records keyed by remote_conn_id, plus two endpoints that return generated INSERT or UPDATE SQL
 * text for one record. Every action follows the same sequence: read the login user, build a fresh
 * ConnSmtpRepository on the controller's shared context, stamp Controller and Action into the
 * response, and check an Auth permission. It then calls the repository, copies its DidError,
 * ErrorMessage and Message into the response, logs the serialized response and closes the
 * repository. Read actions require Auth.CanConn and write actions require Auth.CanEditConn.
 * Failures inside the try blocks come back as a normal response with DidError set, not as an HTTP
 * error.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.OData;

using LinqKit;
using Newtonsoft.Json;
using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
  [Authorize]
  public class ConnSmtpController : BaseApiController
  {
		/// <summary>
		/// Replaced by a new repository at the start of every action, so it only holds the
		/// repository of the action currently running.
		/// </summary>
		private ConnSmtpRepository myRepository;
    /// <summary>
    /// Created once per controller instance and passed to every repository this instance builds, so
    /// all actions on the instance share one context.
    /// </summary>
    private CommSBPEntities sbpDbContext;
    /// <summary>
    /// Refreshed from GetLoginUserName at the start of each action and handed to the repository.
    /// </summary>
    private string loginUserName;
    private string repository_name = "ConnSmtp";
    /// <summary>
    /// Copied into every response and every log entry to identify the source; it has the same value
    /// as repository_name.
    /// </summary>
    private string Controller = "ConnSmtp";

    //---------
    public ConnSmtpController()
    {
      // Only the context is built here; the repository needs the login user and action name, which
      // are known only when an action runs.
      sbpDbContext = new CommSBPEntities();
    }
    //---------
    [HttpGet]
    public async Task<ListModelResponse<conn_smtpViewModel>> GetListsAsync(
      string keyword = "",
      int pageSize = 0,
      int pageNumber = 0,
      bool order_type = true)
    {
      //先宣告本 function 名字
      string action = "GetListsAsync";

      //取得登入的 user id
      loginUserName = this.GetLoginUserName();
      // The action name passed here matches the Action written into the response, so repository
      // output and logs name the same call.
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);

      //準備送出物件
      var response = new ListModelResponse<conn_smtpViewModel>();
      response.Controller = Controller;
      response.Action = action;
      try
      {
        // Denied calls return at once with DidError set and the "no permission" message, after
        // logging and closing the repository; the query never runs.
        if (!Auth.CanConn())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        // Paging values are echoed back unchanged and passed straight to QueryAsync; this method
        // applies no defaults or range checks, so the zero defaults reach the repository as zero.
        response.PageSize = pageSize;
        response.PageNumber = pageNumber;

        // Both predicates start from LinqKit's true starter, so with no keyword filter matches
        // every row; the first Or on filter2 replaces its default instead of OR-ing with true.
        var filter = LinqKit.PredicateBuilder.New<conn_smtpViewModel>(true);
        var filter2 = LinqKit.PredicateBuilder.New<conn_smtpViewModel>(true);

        // Builds the alternatives in filter2 and ANDs them into filter. For keyword "mail", a row
        // matches when remote_conn_id contains "mail" or conn_string contains "mail".
        if (!string.IsNullOrEmpty(keyword))
        {
          //動態Or
          filter2 = filter2.Or(p => p.remote_conn_id.Contains(keyword));
          filter2 = filter2.Or(p => p.conn_string.Contains(keyword));

          filter = filter.And(filter2);
        }
        //執行
        response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

        // The repository reports query failures through DidError rather than by throwing, so it
        // must be checked before the model is used.
        if (myRepository.DidError)
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;
          response.Message = myRepository.Message;
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        // TotalRows is the repository's count for the whole query, while PageRows counts only the
        // returned page. For 45 matches and a page of 10 the message reads "Total of records:
        // 45,current of records:10".
        response.TotalRows = myRepository.GetTotalRows();
        response.PageRows = response.Model.Count<conn_smtpViewModel>();
        if (myRepository.GetTotalRows() > 0)
          response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
        else
          response.Message = string.Format("查詢無資料");
      }
      catch (Exception exp)
      {
        // The catch closes the repository itself because DidError is now true and the success
        // block below is skipped.
        response.DidError = true;
        response.ErrorMessage = util.GetException(exp);
        response.Message = string.Format("查詢失敗");
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }

      // Only successful calls reach this close; every error branch above has already closed the
      // repository, and successes are logged at Warn with the full response.
      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }

      return response;
    }

    //-------------------------------------
    [HttpGet]
    public async Task<SingleModelResponse<conn_smtpViewModel>> GetAsync(string id)
    {
      string action = "GetAsync";
      loginUserName = this.GetLoginUserName();
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);
 
      var response = new SingleModelResponse<conn_smtpViewModel>();
      response.Controller = Controller;
      response.Action = action;
      // Matches on the exact key supplied in the route or query string.
      var filter = LinqKit.PredicateBuilder.New<conn_smtpViewModel>(true);
      filter = filter.And(p => p.remote_conn_id == id);

      try
      {
        if (!Auth.CanConn())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        // A missing record is not an error: Model stays null and the message below reports no
        // data.
        response.Model = await myRepository.SingleOrDefaultAsync(filter);

        if (myRepository.DidError)
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;
          response.Message = myRepository.Message;
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        // Explicitly clears the error fields so a successful lookup returns an empty ErrorMessage.
        response.DidError = false;
        response.ErrorMessage = "";

        // The found/no-data message depends on the repository's GetTotalRows after
        // SingleOrDefaultAsync, not on whether Model is null.
        if (myRepository.GetTotalRows() > 0)
          response.Message = string.Format("查詢成功");
        else
          response.Message = string.Format("查詢無資料");
      }
      catch (Exception exp)
      {
        response.DidError = true;
        response.ErrorMessage = util.GetException(exp);
        response.Message = string.Format("查詢失敗");
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }

      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      return response;
    }

    //-------------------------------------
    [HttpPut]
    public async Task<SingleModelResponse<conn_smtpViewModel>> UpdateAsync(string id, conn_smtpViewModel entity)
    {
      string action = "UpdateAsync";
      loginUserName = this.GetLoginUserName();
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);

            
      var response = new SingleModelResponse<conn_smtpViewModel>();
      response.Controller = Controller;
      response.Action = action;

      // The id argument overrides any key in the body, so the record named by id is the one
      // replaced. This runs before the try, so a null body throws out of the action instead of
      // reaching the catch.
      entity.remote_conn_id = id;

      try
      {
        // Writes need CanEditConn, a separate permission from the CanConn used by reads.
        if (!Auth.CanEditConn())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }


        // Replaces the whole record with the posted entity; SaveAsync receives an "update {id}"
        // text alongside the save.
        myRepository.Update(entity);
        await myRepository.SaveAsync(string.Format("更新{0}", id));

        // On success the response echoes the entity as posted, not a re-read copy; the
        // repository's ErrorMessage is copied through even here.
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
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
        }
      }
      catch (Exception exp)
      {
        response.DidError = true;
        response.ErrorMessage = util.GetException(exp);
        response.Message = string.Format("更新{0}失敗", id);
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      return response;
    }
        
    //-------------------------------------
    [HttpPatch]
    public async Task<SingleModelResponse<conn_smtpViewModel>> PatchAsync(string id, Delta<conn_smtpViewModel> entity)
    {
      string action = "PatchAsync";
      loginUserName = this.GetLoginUserName();
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);
    
      var response = new SingleModelResponse<conn_smtpViewModel>();
      response.Controller = Controller;
      response.Action = action;
      // The filter is built before the try so the same predicate serves both the lookup and the
      // re-read after saving.
      var filter = LinqKit.PredicateBuilder.New<conn_smtpViewModel>(true);
      filter = filter.And(p => p.remote_conn_id == id); 
      conn_smtpViewModel model = null;
      try
      {
        if (!Auth.CanEditConn())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        // Patching needs the stored record first, because Delta only carries the fields the client
        // sent.
        model = await myRepository.SingleOrDefaultAsync(filter);

        if (model != null)
        {
          // Delta.Patch copies only the properties set in the request onto the loaded model; all
          // other fields keep their stored values.
          entity.Patch(model);
          myRepository.Update(model);
          await myRepository.SaveAsync(string.Format("更新{0}", id));
        }
        else
        {
          // A missing record is turned into a repository error so the shared failure branch below
          // reports it with DidError true.
          myRepository.DidError = true;
          myRepository.ErrorMessage = "查無資料異常";
        }

        if (!myRepository.DidError)
        {
          response.DidError = false;
          response.ErrorMessage = "";

          //成功
          response.Message = myRepository.Message;
          // Reads the record again after saving so the response reflects what is stored, not the
          // patched in-memory object.
          response.Model = await myRepository.SingleOrDefaultAsync(filter); ;           //重新讀出來的資料
        }
        else
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;

          //失敗
          response.Message = myRepository.Message;
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
        }
      }
      catch (Exception exp)
      {
        response.DidError = true;
        response.ErrorMessage = util.GetException(exp);
        response.Message = string.Format("更新失敗");
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      return response;
    }

    //-------------------------------------
    [HttpPost]
    public async Task<SingleModelResponse<conn_smtpViewModel>> InsertAsync(conn_smtpViewModel entity)
    {
      string action = "InsertAsync";
      loginUserName = this.GetLoginUserName();
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);
     
      var response = new SingleModelResponse<conn_smtpViewModel>();
      response.Controller = Controller;
      response.Action = action;

      try
      {
        if (!Auth.CanEditConn())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        // A null body is recorded as a repository error rather than throwing, so it leaves through
        // the same failure branch as a failed save.
        if (entity != null)
        {
          myRepository.Insert(entity);
          // The save text names the new record by the remote_conn_id taken from the posted body.
          await myRepository.SaveAsync(string.Format("新增{0}", entity.remote_conn_id));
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

          //成功
          response.Message = myRepository.Message;
          // Returns the posted entity after Insert and SaveAsync have run, without reading it back
          // from the store.
          response.Model = entity; //回傳已新增資料
        }
        else
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;

          //失敗
          response.Message = myRepository.Message;
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
        }
      }
      catch (Exception exp)
      {
        response.DidError = true;
        response.ErrorMessage = util.GetException(exp);
        response.Message = string.Format("新增失敗");
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }

      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      return response;
    }

    //-------------------------------------
    [HttpDelete]
    public async Task<SingleModelResponse<conn_smtpViewModel>> DeleteAsync(string id)
    {
      string action = "DeleteAsync";
      loginUserName = this.GetLoginUserName();
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);
     
      //建立送出資料物件格式
      var response = new SingleModelResponse<conn_smtpViewModel>();
      response.Controller = Controller;
      response.Action = action;

      var filter = LinqKit.PredicateBuilder.New<conn_smtpViewModel>(true);
      filter = filter.And(p => p.remote_conn_id == id);

      try
      {
        if (!Auth.CanEditConn())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        // The record is loaded first so it can be handed to DeleteAsync and also returned to the
        // caller after deletion.
        conn_smtpViewModel model = await myRepository.SingleOrDefaultAsync(filter);

        if (model != null)
        {
          await myRepository.DeleteAsync(model);
          await myRepository.SaveAsync(string.Format("刪除{0}", id));
        }
        else
        {
          // Deleting a record that does not exist counts as success: DidError stays false, Model
          // ends up null and the call is logged at Warn.
          myRepository.DidError = false;
          myRepository.Message = "查無資料"; //理論上不會發生此狀況，要砍的資料一定存在
        }

        if (!myRepository.DidError)
        {
          response.DidError = false;
          response.ErrorMessage = myRepository.ErrorMessage;

          response.Message = myRepository.Message;
          // Model holds the record as it was loaded before deletion.
          response.Model = model; //回傳被砍掉的那筆資料
        }
        else
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;
          //回傳刪除失敗原因
          response.Message = myRepository.Message;
          this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
        }
      }
      catch (Exception exp)
      {
        response.DidError = true;
        response.ErrorMessage = util.GetException(exp);
        response.Message = string.Format("刪除失敗");
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }

      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      return response;
    }

    //自動回傳 insert sql 
    [HttpGet]
    [Route("api/ConnSmtp/get_insert_sql")]
    public SingleModelResponse<string> getInsertSQL(string remote_conn_id)
    {
      // The SQL actions are synchronous and have no try/catch, so an exception from the repository
      // propagates out of the action instead of coming back as a DidError response.
      string action = "getInsertSQL";
      loginUserName = this.GetLoginUserName();
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);
  
      var response = new SingleModelResponse<string>();
      response.Controller = Controller;
      response.Action = action;

      // Generating SQL text needs only the read permission CanConn, not CanEditConn.
      if (!Auth.CanConn())
      {
        response.DidError = true;
        response.ErrorMessage = "無權限執行";
        response.Message = string.Format("執行失敗");
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
        return response;
      }

      // The repository builds the SQL text for the given remote_conn_id and reports problems
      // through DidError and Message.
      response.Model = myRepository.get_insert_sql(remote_conn_id);

      if (myRepository.DidError)
      {
        response.DidError = true;
        response.ErrorMessage = myRepository.ErrorMessage;
        response.Message = myRepository.Message;
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      else
      {
        response.DidError = false;
        response.ErrorMessage = "";
        response.Message = myRepository.Message;
      }

      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }

      return response;
    }

    /// <summary>
    /// Follows the same steps as getInsertSQL, differing only in the route and the repository
    /// method it calls.
    /// </summary>
    [HttpGet]
    [Route("api/ConnSmtp/get_update_sql")]
    public SingleModelResponse<string> getUpdateSQL(string remote_conn_id)
    {
      string action = "getUpdateSQL";
      loginUserName = this.GetLoginUserName();
      myRepository = new ConnSmtpRepository(sbpDbContext, loginUserName, repository_name, action);
      
      var response = new SingleModelResponse<string>();
      response.Controller = Controller;
      response.Action = action;

      if (!Auth.CanConn())
      {
        response.DidError = true;
        response.ErrorMessage = "無權限執行";
        response.Message = string.Format("執行失敗");
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
        return response;
      }

      // The returned string is passed to the caller unchanged as Model.
      response.Model = myRepository.get_update_sql(remote_conn_id);

      if (myRepository.DidError)
      {
        response.DidError = true;
        response.ErrorMessage = myRepository.ErrorMessage;
        response.Message = myRepository.Message;
        this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      else
      {
        response.DidError = false;
        response.ErrorMessage = "";
        response.Message = myRepository.Message;
      }

      // Only the success path reaches this close; the error branch above has already closed the
      // repository.
      if (!response.DidError)
      {
        this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }

      return response;
    }
  }
}
