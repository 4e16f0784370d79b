/*
 * Exposes tb_zip_file_pwd rows through the generic Repository base, with zip_file_pwdViewModel as
 * the view type. It declares only a constructor, so all behaviour is inherited.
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
    /// 壓縮檔密碼(tb_zip_file_pwd)
    /// </summary>
    public class ZipFilePwdRepository : Repository<tb_zip_file_pwd, zip_file_pwdViewModel>
    {
        public ZipFilePwdRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
