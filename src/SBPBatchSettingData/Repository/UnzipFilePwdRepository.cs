/*
 * Exposes tb_unzip_file_pwd rows through the generic Repository base, with unzip_file_pwdViewModel
 * as the view type. It declares only a constructor, so all behaviour is inherited.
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
    /// 解壓縮檔密碼(tb_unzip_file_pwd)
    /// </summary>
    public class UnzipFilePwdRepository : Repository<tb_unzip_file_pwd, unzip_file_pwdViewModel>
    {
        public UnzipFilePwdRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
