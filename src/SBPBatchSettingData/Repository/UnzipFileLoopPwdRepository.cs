/*
 * Exposes tb_unzip_file_loop_pwd rows through the generic Repository base, with
 * unzip_file_loop_pwdViewModel as the view type. It adds no members, so every read and write comes
 * from the base.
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
    /// 解壓縮檔迴圈密碼(tb_unzip_file_loop_pwd)
    /// </summary>
    public class UnzipFileLoopPwdRepository : Repository<tb_unzip_file_loop_pwd, unzip_file_loop_pwdViewModel>
    {
        public UnzipFileLoopPwdRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
