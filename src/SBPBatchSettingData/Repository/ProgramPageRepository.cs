/*
 * Lists program pages with their program details, optionally restricted to one menu. View and
 * QueryAsync share the private From projection. QueryAsync narrows the page entities before
 * projecting, applies the caller's filter to the view model and hands the result to PageAsync.
 */
using System;
using System.Collections.Generic;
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
    /// 程式頁面
    /// </summary>
    public class ProgramPageRepository : Repository<tb_program_page, program_pageViewModel>
    {
        public ProgramPageRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 附頁面之程式
        /// </summary>
        protected override IQueryable<program_pageViewModel> View()
        {
            // Projects every page, read untracked, through the shared From.
            return From(db.Set<tb_program_page>().AsNoTracking());
        }

        private IQueryable<program_pageViewModel> From(IQueryable<tb_program_page> pages)
        {
            // The left join to tb_program keeps pages whose program_no has no program row.
            return from e in pages
                   join g in db.Set<tb_program>() on e.program_no equals g.program_no into gs
                   from g in gs.DefaultIfEmpty()
                   select new program_pageViewModel
                   {
                       page_name = e.page_name,
                       page_desc = e.page_desc,
                       program_no = e.program_no,
                       creator = e.creator,
                       create_time = e.create_time,
                       ProgramViewModel = new programViewModel { program_no = g.program_no, program_name = g.program_name, program_desc = g.program_desc }
                   };
        }

        /// <summary>
        /// 頁面清單，menu_no 有值時限此選單內之頁面
        /// </summary>
        public Task<List<program_pageViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<program_pageViewModel, bool>> filter, string menu_no, bool order_type)
        {
            IQueryable<tb_program_page> pages = db.Set<tb_program_page>().AsNoTracking();
            if (!string.IsNullOrEmpty(menu_no))
            {
                // Keeps pages linked to menu_no in tb_program_page_menu. An empty or null menu_no
                // skips this test.
                pages = pages.Where(p => db.Set<tb_program_page_menu>().Any(x => x.menu_no == menu_no && x.page_name == p.page_name));
            }
            // The menu test runs on entities before projection, and the caller's expanded filter
            // applies afterwards, so it can refer to the nested program fields.
            return PageAsync(From(pages).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }
    }
}
