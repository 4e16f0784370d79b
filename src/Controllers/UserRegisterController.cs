/*
 * Handles user login, registration, profile update, logout and deletion over Web API. Each action
 * creates a fresh UserRepository, plus a UserMenuRepository where menus are needed, and they all
 * share the CommSBPEntities context built in the constructor. Login and registration get a
 * user_menuViewModel from UserMenuRepository.QueryAsync and store its userViewModel in the ASP.NET
 * session under "user". Actions other than login take the acting user's name from GetLoginUserName
 * and pass it to the repositories, together with a repository name and the action name. Outcomes
 * come from the repositories' DidError, ErrorMessage and Message, which are copied into the
 * response, and any exception becomes an error response built from util.GetException.
 */
using LinqKit;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System;
using System.Threading.Tasks;
using SBPUTIL;
using System.Web.Http;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using System.Web;
using System.Configuration;

namespace LandeTo.Controllers
{

    /// <summary>
    /// Inherits GetLoginUserName from BaseApiController, which every action except the two logins
    /// calls to find the acting user.
    /// </summary>
    public class UserRegisterController : BaseApiController
    {
        private UserRepository myRepository = null;
        /// <summary>
        /// A single context per controller instance is handed to every repository the actions
        /// create, so the user and menu repositories of one call work on the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private UserMenuRepository userMenuRepository;
        /// <summary>
        /// Reset at the start of each action and passed to the repositories. For the two login
        /// actions it is the name being logged in, not a name from the session.
        /// </summary>
        private string loginUserName;
        private string user_repository_name = "User";
        private string user_menu_repository_name = "UserMenu";
        /// <summary>
        /// Read from appSettings when the controller is created. Only the exact value "N" turns
        /// registration off, so a missing key yields null, fails the comparison and leaves
        /// registration on.
        /// </summary>
        private string is_register = System.Configuration.ConfigurationManager.AppSettings["is_register"];
        public UserRegisterController()
        {
            sbpDbContext = new CommSBPEntities();
        }
        //GET:/api/User?userName=S001&&password=ADM
        [HttpGet]
        public async Task<SingleModelResponse<user_menuViewModel>> LoginAsync(string userName , string password)
        {
            
            loginUserName = userName;
            // Both repositories are rebuilt on every call with the supplied user name and the
            // action name, so nothing from an earlier call carries over.
            myRepository = new UserRepository(sbpDbContext, loginUserName, user_repository_name, "LoginAsync");
            userMenuRepository = new UserMenuRepository(sbpDbContext, loginUserName, user_menu_repository_name, "LoginAsync");

            SingleModelResponse<user_menuViewModel> response = new SingleModelResponse<user_menuViewModel>();
            user_menuViewModel entity = null;

            try
            {
                // Fetches the user together with its menus for the given name and password.
                entity = await userMenuRepository.QueryAsync(userName, password);

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity;

                    //session
                    HttpContext.Current.Session["user"] = entity.userViewModel;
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
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("{0}登入失敗",userName);
            }
            return response;
        }

        //POST: /api/Login
        [HttpPost]
        [System.Web.Http.Route("api/Login")]
        public async Task<SingleModelResponse<user_menuViewModel>> LoginAsync(userViewModel entity)
        {
            // Same flow as the GET login, except that the credentials arrive in the request body
            // and the route is api/Login.
            loginUserName = entity.userName;
            myRepository = new UserRepository(sbpDbContext, loginUserName, user_repository_name, "LoginAsync");
            userMenuRepository = new UserMenuRepository(sbpDbContext, loginUserName, user_menu_repository_name, "LoginAsync");

            SingleModelResponse<user_menuViewModel> response = new SingleModelResponse<user_menuViewModel>();
            user_menuViewModel entity1 = null;
            try
            {
                entity1 = await userMenuRepository.QueryAsync(entity.userName, entity.password);

                // A null result is the failure signal here. The menu repository's messages are
                // copied onto myRepository so that the single check below builds the response in
                // both cases.
                if (entity1 != null)
                {
                    myRepository.DidError = false;
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.Message = userMenuRepository.Message;
                    myRepository.ErrorMessage = userMenuRepository.ErrorMessage;
                }


                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity1;

                    //session
                    HttpContext.Current.Session["user"] = entity1.userViewModel;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is cleared explicitly so that a failed login returns no user data.
                    response.Model = null;
                }
            }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("{0}登入失敗", entity.userName);
            }
            return response;
        }

        //POST: /api/User
        [HttpPost]
        public async Task<SingleModelResponse<user_menuViewModel>> RegisterAsync(userViewModel entity)
        {
            // The acting user comes from GetLoginUserName, not from the userName of the account
            // being registered in the body.
            loginUserName = GetLoginUserName(); 
            myRepository = new UserRepository(sbpDbContext, loginUserName, user_repository_name, "RegisterAsync");
            userMenuRepository = new UserMenuRepository(sbpDbContext, loginUserName, user_menu_repository_name, "RegisterAsync");
            user_menuViewModel entity1 = null;

            SingleModelResponse<user_menuViewModel> response = new SingleModelResponse<user_menuViewModel>();

            // Checked before any database work, so disabled registration returns an error without
            // touching the repositories.
            if (is_register == "N")
            {
                response.DidError = true;
                response.ErrorMessage = "不提供註冊功能";
                response.Message = "註冊功能";
                return response;
            }

            try
            {
                if (entity != null)
                {
                    // Insert, save, then query. The new user and its menus are read back with the
                    // submitted password only after SaveAsync has run, and that result is what
                    // gets stored in the session.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.userName));
                    entity1 = await userMenuRepository.QueryAsync(entity.userName, entity.password);
                }
                else
                {
                    // A null body is recorded on the repository, so the shared check below turns
                    // it into an error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查資料來源格式不正確";
                }


                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    response.Model = entity1;

                    //session
                    HttpContext.Current.Session["user"] = entity1.userViewModel;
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
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
            }
            return response;
        }

        //PUT: /api/User?id=A0001
        [HttpPut]
        public async Task<SingleModelResponse<user_menuViewModel>> UpdateAsync(string id, userViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new UserRepository(sbpDbContext, loginUserName, user_repository_name, "UpdateAsync");
            userMenuRepository = new UserMenuRepository(sbpDbContext, loginUserName, user_menu_repository_name, "RegisterAsync");
            // The id from the query string replaces the body's userName before the update, so the
            // record named by id is the one passed to UpdateAsync.
            entity.userName = id;


            user_menuViewModel entity1 = null;
            SingleModelResponse<user_menuViewModel> response = new SingleModelResponse<user_menuViewModel>();

            // Editors may update any user, while others may update only themselves. The names are
            // compared ignoring case, so login "a0001" may update id "A0001".
            if (!Auth.CanEditAuth() && !string.Equals(loginUserName, id, StringComparison.OrdinalIgnoreCase))
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            try
            {            
                await myRepository.UpdateAsync(entity);                                               
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                if (myRepository.DidError == false)
                {                    
                    
                    // Runs only after a successful save. It reads the user back with menus using
                    // the body's password, and the response then reflects this query's outcome.
                    entity1 = await userMenuRepository.QueryAsync(entity.userName, entity.password);
                    if (userMenuRepository.DidError == false)
                    {
                        response.DidError = false;
                        response.ErrorMessage = userMenuRepository.ErrorMessage;
                        response.Message = string.Format("更新{0}成功", id);
                        response.Model = entity1;
                    }
                    else
                    {
                        response.DidError = true;
                        response.ErrorMessage = userMenuRepository.ErrorMessage;
                        response.Message = userMenuRepository.Message;
                    }
                        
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
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
            }
            return response;
        }

        //PUT: /api/Logout?id=A0001
        [HttpPut]
        [System.Web.Http.Route("api/Logout")]
        public async Task<SingleModelResponse<userViewModel>> Logout(string id, userViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new UserRepository(sbpDbContext, loginUserName, user_repository_name, "Logout");
            // The id is upper-cased before the logout, so "a0001" is sent as "A0001", and the
            // echoed entity carries that form.
            entity.userName = id.ToUpper();

            SingleModelResponse<userViewModel> response = new SingleModelResponse<userViewModel>();

            try
            {
                // LogoutAsync followed by SaveAsync; on success the response returns the same
                // entity that was passed in, with its replaced userName.
                await myRepository.LogoutAsync(entity);
                await myRepository.SaveAsync(string.Format("登出{0}", id));
                if (myRepository.DidError == false)
                {
                    if (myRepository.DidError == false)
                    {
                        response.DidError = false;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = string.Format("登出{0}成功", id);
                        response.Model = entity;
                    }
                    else
                    {
                        response.DidError = true;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = myRepository.Message;
                    }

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
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新{0}失敗", id);
            }
            return response;
        }

        //DELETE: /api/User?id=A0001
        [HttpDelete]
        public async Task<SingleModelResponse<userViewModel>> Delete(string id)
        {
            loginUserName = GetLoginUserName();

            myRepository = new UserRepository(sbpDbContext, loginUserName, user_repository_name, "Delete");

            SingleModelResponse<userViewModel> response = new SingleModelResponse<userViewModel>();
            // Exact-match predicate on userName, used only after the permission check below
            // passes.
            var predicate = PredicateBuilder.New<userViewModel>();
            predicate = predicate.And(p => p.userName == id);


            try
            {
                // Only editors may delete, even their own record, unlike UpdateAsync which also
                // lets users change themselves.
                if (!Auth.CanEditAuth())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                // Looks the user up first, so DeleteAsync is called only with an existing
                // userViewModel and a missing one takes the else branch.
                userViewModel entity = myRepository.SingleOrDefault(predicate);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing user is not an error: the response succeeds with the not-found
                    // message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Returns the deleted user, or null when nothing matched, so the caller sees
                    // which record was removed.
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
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除{0}失敗", id);
            }

            return response;

        }
    }
}
