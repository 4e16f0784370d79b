/*
 * Reads programs and numbers new ones. Every query joins tb_program to the code table twice, to
 * show the business-type and program-type descriptions. QueryAsync can narrow the program set by
 * required permission or by page before that join, then pages the result through the base
 * PageAsync. Get_new_program_noAsync builds the next program number from the two code numbers. A
 * missing code is reported through the inherited DidError, ErrorMessage and Message properties,
 * with a null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 程式
    /// </summary>
    public class ProgramRepository : Repository<tb_program, programViewModel>
    {
        public ProgramRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// Uses the fixed login name "sys", repository name "Program" and an empty action. Any
        /// creator stamp or audit row written through this instance records "sys".
        /// </summary>
        public ProgramRepository(CommSBPEntities db)
            : base(db, "sys", "Program", "")
        {
        }

        /// <summary>
        /// 附業務類別、程式類別說明(代碼表)
        /// </summary>
        protected override IQueryable<programViewModel> View()
        {
            return From(db.Set<tb_program>().AsNoTracking());
        }

        /// <summary>
        /// View and QueryAsync share this method, so the filtered and the unfiltered program sets
        /// get the same projection. Both code joins are left joins: a program whose type key has no
        /// code row still appears, with a null bus_type or program_type.
        /// </summary>
        private IQueryable<programViewModel> From(IQueryable<tb_program> programs)
        {
            return from e in programs
                   join b in db.tb_code on e.bus_type_key equals b.code_key into bs
                   from b in bs.DefaultIfEmpty()
                   join t in db.tb_code on e.program_type_key equals t.code_key into ts
                   from t in ts.DefaultIfEmpty()
                   select new programViewModel
                   {
                       program_no = e.program_no,
                       program_name = e.program_name,
                       program_desc = e.program_desc,
                       bus_type_key = e.bus_type_key,
                       program_type_key = e.program_type_key,
                       sql_statement = e.sql_statement,
                       creator = e.creator,
                       create_time = e.create_time,
                       bus_type = b.code_desc,
                       program_type = t.code_desc
                   };
        }

        /// <summary>
        /// 程式清單，permission_no 有值時限需此權限之程式，page_name 有值時限此頁面之程式
        /// </summary>
        public Task<List<programViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<programViewModel, bool>> filter, string permission_no, string page_name, bool order_type)
        {
            // The permission and page filters are applied to the entity query before From, as Any
            // subqueries on the link tables. When both permission_no and page_name are given, a
            // program must match both.
            IQueryable<tb_program> programs = db.Set<tb_program>().AsNoTracking();
            if (!string.IsNullOrEmpty(permission_no))
            {
                programs = programs.Where(g => db.Set<tb_program_permission>().Any(x => x.permission_no == permission_no && x.program_no == g.program_no));
            }
            if (!string.IsNullOrEmpty(page_name))
            {
                programs = programs.Where(g => db.Set<tb_program_page>().Any(x => x.page_name == page_name && x.program_no == g.program_no));
            }
            // Expand (LinqKit) inlines nested predicate expressions so EF Core can translate the
            // caller's filter. The filter is written against programViewModel, so it applies after
            // the joins. PageAsync then orders by those tb_program key properties that also exist
            // on programViewModel.
            return PageAsync(From(programs).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }

        /// <summary>
        /// 新程式編號：業務類別代碼 + 程式類別代碼 + 三碼流水號(該前置碼已用之最大號加一)
        /// </summary>
        public async Task<string> Get_new_program_noAsync(string bus_type_key, string program_type_key)
        {
            // SingleOrDefault throws if a code_key matches more than one row. A key with no row
            // gives null and takes the error branch below.
            tb_code bus_type = db.tb_code.AsNoTracking().SingleOrDefault(c => c.code_key == bus_type_key);
            tb_code program_type = db.tb_code.AsNoTracking().SingleOrDefault(c => c.code_key == program_type_key);
            if (bus_type == null || program_type == null)
            {
                DidError = true;
                ErrorMessage = "查無資料";
                Message = "取得新程式編號失敗";
                return null;
            }
            // Example: code numbers "A" and "B" give the prefix "AB".
            string prefix = bus_type.code_no + program_type.code_no;
            // Only the StartsWith filter runs in the database; the suffix parsing runs in memory
            // after ToList. Existing numbers AB001, AB007 and ABX1 give the suffixes 001, 007 and
            // X1. X1 is dropped as non-numeric, so max is 7. DefaultIfEmpty(0) makes the first
            // number for a new prefix end in 001.
            int max = db.Set<tb_program>().AsNoTracking().Where(g => g.program_no.StartsWith(prefix)).Select(g => g.program_no).ToList()
                .Select(no => no.Substring(prefix.Length))
                .Where(seq => seq.Length > 0 && seq.All(char.IsDigit))
                .Select(seq => int.Parse(seq, CultureInfo.InvariantCulture))
                .DefaultIfEmpty(0).Max();
            Message = "取得新程式編號成功";
            // The format "000" only sets a minimum width. A max of 7 gives AB008, while a max of
            // 999 gives a four-digit suffix, 1000. The number is only computed here, not stored.
            return prefix + (max + 1).ToString("000", CultureInfo.InvariantCulture);
        }
    }
}
