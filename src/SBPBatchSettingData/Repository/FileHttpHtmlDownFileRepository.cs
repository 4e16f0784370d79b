/*
 * Binds tb_file_http_html_downfile rows to their view model and adds down_typeAsync. That
 * expression-bodied property calls the base CodesAsync with code type 061 every time it is read,
 * so each access starts a new call rather than reusing a task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP 網頁連結下載明細(tb_file_http_html_downfile)
    /// </summary>
    public class FileHttpHtmlDownFileRepository : Repository<tb_file_http_html_downfile, file_http_html_downfileViewModel>
    {
        public FileHttpHtmlDownFileRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 下載方式代碼(tb_code 類別 061)
        /// </summary>
        public Task<List<codeViewModel>> down_typeAsync => CodesAsync("061");
    }
}
