/*
 * Appends a GET request's id and messages with a timestamp to a log in the day's folder under
 * c:\ibs\log, then echoes all four parameters back.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using SBPUTIL;

namespace LandeTo.Controllers
{
    public class NICE_SETLD_ERRController : ApiController
    {
        [HttpGet]
        public string Get(string id,string msg_type , string msg1 ,string msg2 = "")
        {
            util.WriteTodayFolderLog(@"c:\ibs\log", "log.txt", $"{id}-{msg1}{msg2}-{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}");

            return $"{id}/{msg_type}/{msg1}/{msg2}-{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}";
        }
    }
}
