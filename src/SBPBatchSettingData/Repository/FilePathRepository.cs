/*
 * Reads the paths of a file job, each labelled with the description of its path type code, and
 * fills gaps from the default rows whose exec_file_seq is DefaultSeq. QueryIncludeDefaultAsync
 * merges a job's own rows with those defaults. QueryByFunc_KeyAsync and QueryDefaultPathAsync
 * treat func_key as a code type whose codes are the path types a function uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 檔案作業之路徑；exec_file_seq 0 之列為各路徑類別之預設路徑，func_key 為一功能所用路徑類別之代碼類別
    /// </summary>
    public class FilePathRepository : Repository<tb_file_path, file_pathViewModel>
    {
        public FilePathRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 預設路徑之檔案作業序號
        /// </summary>
        public const long DefaultSeq = 0;

        protected override IQueryable<file_pathViewModel> View()
        {
            // This is a left join on code_key alone. A path whose type has no code still appears,
            // with a null file_path_type. Because code_type is not part of the join, each tb_code
            // row sharing that code_key yields its own output row.
            return from p in db.Set<tb_file_path>().AsNoTracking()
                   join c in db.tb_code on p.file_path_type_key equals c.code_key into codes
                   from c in codes.DefaultIfEmpty()
                   select new file_pathViewModel
                   {
                       exec_file_seq = p.exec_file_seq,
                       file_path_type_key = p.file_path_type_key,
                       file_path_key = p.file_path_key,
                       file_path = p.file_path,
                       creator = p.creator,
                       create_time = p.create_time,
                       file_path_type = c.code_desc
                   };
        }

        /// <summary>
        /// 檔案作業之路徑，未設定之路徑類別帶入預設路徑
        /// </summary>
        public Task<List<file_pathViewModel>> QueryIncludeDefaultAsync(long exec_file_seq)
        {
            IQueryable<file_pathViewModel> own = View().Where(p => p.exec_file_seq == exec_file_seq);
            // A default row is kept only when the job has no own row of the same
            // file_path_type_key. For example, job 7 owning type A, with defaults for A and B,
            // gets its own A plus the default B.
            IQueryable<file_pathViewModel> defaults = View().Where(p => p.exec_file_seq == DefaultSeq
                && !db.Set<tb_file_path>().Any(o => o.exec_file_seq == exec_file_seq && o.file_path_type_key == p.file_path_type_key));
            // Concat becomes a UNION ALL in one query. pageSize and pageNumber of 0 and order_type
            // true are passed to PageAsync.
            return PageAsync(own.Concat(defaults), 0, 0, true);
        }

        /// <summary>
        /// 功能可選之路徑類別(代碼類別為 func_key 之代碼)
        /// </summary>
        public Task<List<codeViewModel>> QueryByFunc_KeyAsync(string func_key)
        {
            // func_key is passed straight through as the code type, so the path types offered
            // depend only on the codes filed under it.
            return CodesAsync(func_key);
        }

        /// <summary>
        /// 功能之預設路徑(路徑類別屬代碼類別 func_key)
        /// </summary>
        public Task<List<file_pathViewModel>> QueryDefaultPathAsync(string func_key)
        {
            // A default row qualifies when its path type appears as a code_key under code type
            // func_key. Rows whose type is filed under another code type are excluded.
            return PageAsync(View().Where(p => p.exec_file_seq == DefaultSeq && db.tb_code.Any(c => c.code_type == func_key && c.code_key == p.file_path_type_key)), 0, 0, true);
        }
    }
}
