/*
 * Exposes Web API endpoints that list, read, replace, partly update and insert FTP download
 * setting rows (file_ftp_downViewModel) through FileFtpDownRepository. Each action reads the login
 * user name and builds a new repository over the controller's shared CommSBPEntities context. It
 * then checks an Auth permission, and for reads builds a LinqKit predicate that is narrowed to the
 * caller's own rows when Auth.IsOwner() is true. Repository failures are read from its DidError,
 * ErrorMessage and Message properties and copied into a response envelope. Each outcome is
 * serialized to JSON, logged with WriteNLog, and the repository is closed before the response is
 * returned.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;
using System.Net.Http;

using Newtonsoft.Json;

using LinqKit;

using LandeTo.Responses;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
  /// <summary>
  /// Every action needs an authenticated caller. Each action also makes its own permission check:
  /// CanBatch for the two reads and CanEditBatch for the three writes.
  /// </summary>
  [Authorize]
  /// <summary>
  /// 主：檔案FTP下傳
  /// </summary>
  public class FileFtpDownController : FileController
  {
    /// <summary>
    /// 帳號
    /// </summary>
    private string loginUserName;
    /// <summary>
    /// Replaced in every action by a repository bound to that action's name. It is kept in a field
    /// so the catch blocks and the closing step at the end of each action can reach it.
    /// </summary>
    private FileFtpDownRepository myRepository;
    /// <summary>
    /// Created once per controller instance and handed to every repository the actions create.
    /// </summary>
    private CommSBPEntities sbpDbContext;

    //執行內容
    private string repository_name = "FileFtpDown";
    /// <summary>
    /// Copied into each response's Controller property and passed to WriteNLog as the log source.
    /// </summary>
    private string Controller = "FileFtpDown";

    public FileFtpDownController()
    {
      sbpDbContext = new CommSBPEntities();
    }
    /// <summary>
    /// 一般查詢多筆
    /// </summary>
    /// <param name="exec_group">執行群組</param>
    /// <param name="keyword">關鍵字</param>
    /// <param name="pageSize">分頁顯示筆數 (0:取得全部資料)</param>
    /// <param name="pageNumber">分頁索引</param>
    /// <param name="order_type">排序</param>
    /// <returns>file_ftp_downViewModel集合</returns>
    [HttpGet]
    public async Task<ListModelResponse<file_ftp_downViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type=false)
    {
      // Used for the response's Action, the repository's action name and the log label.
      string action = "GetListsAsync";
      //初始化
      loginUserName = GetLoginUserName();
      myRepository = new FileFtpDownRepository(sbpDbContext, loginUserName, repository_name, action);
      var response = new ListModelResponse<file_ftp_downViewModel>();
      response.Controller = Controller;
      response.Action = action;
      try
      {
        // A caller without CanBatch gets an error response, the failure is logged, and no query
        // runs.
        if (!Auth.CanBatch())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }

        response.PageSize = pageSize;
        response.PageNumber = pageNumber;
        //查詢條件
        var filter = PredicateBuilder.New<file_ftp_downViewModel>(true);
        var filterSub = PredicateBuilder.New<file_ftp_downViewModel>(true);
        // Owners only see rows they created. Other callers with CanBatch see every row that
        // matches.
        if (Auth.IsOwner())
          filter = filter.And(p => p.creator == loginUserName);

        if (!String.IsNullOrEmpty(exec_group))
        {
          filter = filter.And(p => p.exec_group.Contains(exec_group));
        }

        // The keyword is tested against the sequence number and three text columns, and a match on
        // any one is enough. That OR group is then ANDed onto the owner and group conditions. For
        // keyword "123", a row matches if its exec_file_seq is 123 or a text field contains "123".
        // For "abc", TryParse fails and leaves 0, so the number test becomes exec_file_seq == 0.
        if (!String.IsNullOrEmpty(keyword))
        {
          long exec_file_seq = 0;
          long.TryParse(keyword, out exec_file_seq);
          filterSub = filterSub.Or(p => p.exec_file_seq == exec_file_seq);
          filterSub = filterSub.Or(p => p.file_keyword.Contains(keyword));
          filterSub = filterSub.Or(p => p.note.Contains(keyword));
          filterSub = filterSub.Or(p => p.exec_group.Contains(keyword));
          filter = filter.And(filterSub);
        }
        // The repository applies pageSize, pageNumber and order_type. Failures it flags through
        // DidError are handled just below, and exceptions go to the catch.
        response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
        if (myRepository.DidError)
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;
          response.Message = myRepository.Message;
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
        // TotalRows is read from the repository after the query, while PageRows is the number of
        // items in the returned Model. For example, TotalRows 42 with a 10-item page gives "Total
        // of records: 42,current of records:10".
        response.TotalRows = myRepository.GetTotalRows();
        response.PageRows = response.Model.Count();
        if (myRepository.GetTotalRows() > 0)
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
        // An exception becomes an error response carrying the text from SBPUTIL.util.GetException.
        // The repository is closed here because DidError now keeps the final branch from running.
        response.DidError = true;
        response.ErrorMessage = SBPUTIL.util.GetException(ex);
        response.Message = string.Format("查詢失敗");
        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      // Only successful runs reach this branch. It logs the whole response, Model included, at
      // Warn level and closes the repository, which every error path above has already closed
      // itself.
      if (!response.DidError)
      {
        WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
        myRepository.Close();
      }
      return response;
    }
    /// <summary>
    /// 一般查詢單筆
    /// </summary>
    /// <param name="id">id</param>
    /// <returns>file_ftp_downViewModel</returns>
    [HttpGet]
    public async Task<SingleModelResponse<file_ftp_downViewModel>> GetAsync(long id)
    {
      string action = "GetAsync";
      //初始化
      loginUserName = GetLoginUserName();
      myRepository = new FileFtpDownRepository(sbpDbContext, loginUserName, repository_name, action);
      var response = new SingleModelResponse<file_ftp_downViewModel>();
      response.Controller = Controller;
      response.Action = action;
      //查詢條件
      var filter = PredicateBuilder.New<file_ftp_downViewModel>(true);
      // The filter is built before the try so the id test and the optional owner test form one
      // predicate for the lookup.
      filter = filter.And(p => p.exec_file_seq == id);
      if (Auth.IsOwner())
        filter = filter.And(p => p.creator == loginUserName);
      try
      {
        if (!Auth.CanBatch())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
        response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
        // The message is chosen from the repository's row count, not from whether Model is null.
        if (myRepository.GetTotalRows() > 0)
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
        response.ErrorMessage = SBPUTIL.util.GetException(ex);
        response.Message = string.Format("查詢{0}失敗", id);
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
    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="id">id</param>
    /// <param name="entity">實體</param>
    /// <returns>file_ftp_downViewModel</returns>
    [HttpPut]
    public async Task<SingleModelResponse<file_ftp_downViewModel>> UpdateAsync(long id, file_ftp_downViewModel entity)
    {
      string action = "UpdateAsync";
      //初始化
      loginUserName = GetLoginUserName();
      // The incoming body is logged before the permission check, so rejected requests are recorded
      // too.
      WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
      myRepository = new FileFtpDownRepository(sbpDbContext, loginUserName, repository_name, action);
      var response = new SingleModelResponse<file_ftp_downViewModel>();
      response.Controller = Controller;
      response.Action = action;
      // The route id overwrites any exec_file_seq in the body, so the update targets the row named
      // in the URL.
      entity.exec_file_seq = id;
      try
      {
        // Writes need CanEditBatch; CanBatch alone is not enough.
        if (!Auth.CanEditBatch())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
        // For non-owners, found stays true and the update runs without a prior lookup. Owners must
        // first match a row with this id that they created. Otherwise nothing is updated or saved.
        bool found = true;
        if (Auth.IsOwner())
        {
          var ownerFilter = PredicateBuilder.New<file_ftp_downViewModel>(true);
          ownerFilter = ownerFilter.And(p => p.exec_file_seq == id);
          ownerFilter = ownerFilter.And(p => p.creator == loginUserName);
          found = await myRepository.SingleOrDefaultAsync(ownerFilter) != null;
        }
        if (found)
        {
          await myRepository.UpdateAsync(entity);
          await myRepository.SaveAsync(string.Format("更新{0}", id));
        }
        else
        {
          // Setting the repository's error fields lets the shared DidError check below report a
          // missing row the same way as a repository failure.
          myRepository.DidError = true;
          myRepository.ErrorMessage = "查無資料異常";
        }

        if (!myRepository.DidError)
        {
          response.DidError = false;
          response.ErrorMessage = myRepository.ErrorMessage;
          response.Message = myRepository.Message;
          // The response echoes the entity as received, with the route id applied. It is not a row
          // read back from the database.
          response.Model = entity;
        }
        else
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;
          response.Message = myRepository.Message;
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
      }
      catch (Exception ex)
      {
        response.DidError = true;
        response.ErrorMessage = SBPUTIL.util.GetException(ex);
        response.Message = string.Format("更新{0}失敗", id);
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
    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="id">id</param>
    /// <param name="entity">實體</param>
    /// <returns>file_ftp_downViewModel</returns>
    [HttpPatch]
    public async Task<SingleModelResponse<file_ftp_downViewModel>> PatchAsync(long id, Delta<file_ftp_downViewModel> entity)
    {
      string action = "PatchAsync";
      //初始化
      loginUserName = GetLoginUserName();
      WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
      myRepository = new FileFtpDownRepository(sbpDbContext, loginUserName, repository_name, action);
      var response = new SingleModelResponse<file_ftp_downViewModel>();
      response.Controller = Controller;
      response.Action = action;
      //查詢條件
      var filter = PredicateBuilder.New<file_ftp_downViewModel>(true);
      // The same predicate is used twice: to load the row before patching and to read it back
      // after saving.
      filter = filter.And(p => p.exec_file_seq == id);
      if (Auth.IsOwner())
        filter = filter.And(p => p.creator == loginUserName);
      file_ftp_downViewModel row = null;
      try
      {
        // As in UpdateAsync, the body has already been logged before this permission check.
        if (!Auth.CanEditBatch())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
        // A null result means no row has this id or, for owners, the row belongs to someone else.
        // Both cases end as the same "not found" error.
        row = await myRepository.SingleOrDefaultAsync(filter);
        if (row != null)
        {
          // Delta.Patch copies onto the loaded row only the properties the request actually set.
          // All other fields keep their stored values.
          entity.Patch(row);
          await myRepository.UpdateAsync(row);
          await myRepository.SaveAsync(string.Format("更新{0}", id));
        }
        else
        {
          myRepository.DidError = true;
          myRepository.ErrorMessage = "查無資料異常";
        }

        if (!myRepository.DidError)
        {
          response.DidError = false;
          response.ErrorMessage = "";
          response.Message = myRepository.Message;
          // Unlike UpdateAsync, the response holds the row read back with the same filter, so it
          // shows what was stored rather than what was sent.
          response.Model = await myRepository.SingleOrDefaultAsync(filter);
        }
        else
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;
          response.Message = myRepository.Message;
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
      }
      catch (Exception ex)
      {
        response.DidError = true;
        response.ErrorMessage = SBPUTIL.util.GetException(ex);
        response.Message = string.Format("更新{0}失敗", id);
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
    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="entity">實體</param>
    /// <returns>file_ftp_downViewModel</returns>
    [HttpPost]
    public async Task<SingleModelResponse<file_ftp_downViewModel>> InsertAsync(file_ftp_downViewModel entity)
    {
      string action = "InsertAsync";
      //初始化
      loginUserName = GetLoginUserName();
      WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
      myRepository = new FileFtpDownRepository(sbpDbContext, loginUserName, repository_name, action);
      var response = new SingleModelResponse<file_ftp_downViewModel>();
      response.Controller = Controller;
      response.Action = action;
      try
      {
        if (!Auth.CanEditBatch())
        {
          response.DidError = true;
          response.ErrorMessage = "無權限執行";
          response.Message = string.Format("執行失敗");
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
        // A null body is turned into a repository error and nothing is inserted.
        if (entity != null)
        {
          await myRepository.InsertAsync(entity);
          // The save label uses exec_file_seq as it stands after InsertAsync has run.
          await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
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
          // As in UpdateAsync, the response returns the same entity object that was passed to the
          // repository.
          response.Model = entity;
        }
        else
        {
          response.DidError = true;
          response.ErrorMessage = myRepository.ErrorMessage;
          response.Message = myRepository.Message;
          WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
          myRepository.Close();
          return response;
        }
      }
      catch (Exception ex)
      {
        response.DidError = true;
        response.ErrorMessage = SBPUTIL.util.GetException(ex);
        response.Message = string.Format("新增失敗");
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
