/*
 * Stores which menus each program page appears in. The view attaches page and menu details to each
 * link through a static projection that any filtered link query can reuse. A batch Insert passes
 * each link to the inherited single-row Insert.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 程式頁面所在之選單
    /// </summary>
    public class ProgramPageMenuRepository : Repository<tb_program_page_menu, program_page_menuViewModel>
    {
        public ProgramPageMenuRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 附頁面與選單說明
        /// </summary>
        protected override IQueryable<program_page_menuViewModel> View()
        {
            // Applies the shared projection to the whole link table, read untracked.
            return From(db, db.Set<tb_program_page_menu>().AsNoTracking());
        }

        /// <summary>
        /// 頁面、選單與程式之說明
        /// </summary>
        public static IQueryable<program_page_menuViewModel> From(CommSBPEntities db, IQueryable<tb_program_page_menu> rows)
        {
            // It is static and takes the context as a parameter, so it can project any set of link
            // rows, not only the full table used by View.
            return from e in rows
                   join p in db.Set<tb_program_page>() on e.page_name equals p.page_name into ps
                   from p in ps.DefaultIfEmpty()
                   join m in db.Set<tb_menu>() on e.menu_no equals m.menu_no into ms
                   from m in ms.DefaultIfEmpty()
                   select new program_page_menuViewModel
                   {
                       page_name = e.page_name,
                       menu_no = e.menu_no,
                       creator = e.creator,
                       create_time = e.create_time,
                       program_pageViewModel = new program_pageViewModel { page_name = p.page_name, page_desc = p.page_desc, program_no = p.program_no },
                       menuViewModel = new menuViewModel { menu_no = m.menu_no, menu_desc = m.menu_desc }
                   };
        }

        /// <summary>
        /// 一次新增多筆
        /// </summary>
        public void Insert(IEnumerable<program_page_menuViewModel> list)
        {
            // Links are inserted one by one in enumeration order, and an empty list inserts
            // nothing.
            foreach (program_page_menuViewModel model in list)
            {
                Insert(model);
            }
        }
    }
}
