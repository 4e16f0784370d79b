/*
 * Provides simple message endpoints that write a line to a log through WriteTodayFolderLog in a
 * fixed directory, echo posted, put or patched data, return a text reply for delete, and store
 * uploaded bytes in a fixed output folder. Only the upload action requires authorization.
 */
using LinqKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Web.Http;

namespace LandeTo.Controllers
{
    /// <summary>
    /// There is no class-level Authorize attribute, so every action except upload accepts anonymous
    /// calls.
    /// </summary>
    public class MessageController : ApiController
    {
        #region Get

        [HttpGet]
        public void Get(string id)
        {
            SBPUTIL.util.WriteTodayFolderLog(@"c:\ibs\log", "log.txt", id + "-" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        [HttpGet]
        public string Get(string id, string msg_type, string msg1, string msg2 = "")
        {
            // The log line is id, msg1 and msg2 joined without msg_type. The returned text
            // includes msg_type, so id "a", msg_type "t", msg1 "x" gives "a/t/x/-" followed by the
            // time.
            SBPUTIL.util.WriteTodayFolderLog(@"c:\ibs\log", "log.txt", String.Format("{0}-{1}{2}-{3}",
                                id, msg1, msg2, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            return String.Format("{0}/{1}/{2}/{3}-{4}",
                                id, msg_type, msg1, msg2, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        #endregion

        #region POST
        public class Device
        {
            public string mac { get; set; }
            public string model { get; set; }
        }
        [HttpPost]
        public Device insert(Device data)
        {
            return data;
        }

        [HttpPost]
        [Authorize]
        [Route("api/Message/upload")]
        public string upload(FileRequestParameter fr)
        {
            // Path.GetFileName keeps only the last path segment, so "x/y/z.dat" is written as
            // z.dat in the fixed folder. FileMode.Create overwrites any existing file with that
            // name.
            using (FileStream fileStream = new FileStream(@"c:\sfa\out\" + Path.GetFileName(fr.filename), FileMode.Create))
            {
               
                using (var writer = new BinaryWriter(fileStream))
                {
                    writer.Write(fr.binarydata);
                    writer.Close();
                }
            }

            return fr.filename;
        }
        /// <summary>
        /// This overload shares the name insert with the single-Device action. The explicit route
        /// keeps the two apart.
        /// </summary>
        [HttpPost]
        [Route("api/Message/InsertAll")]
        public IEnumerable<Device> insert(IEnumerable<Device> data)
        {
            return data;
        }

        #endregion
        #region Put
        [HttpPut]
        public Device update(string id, Device data)
        {
            return data;
        }
        #endregion
        #region Patch
        [HttpPatch]
        public string patch(string id, Device data)
        {
            return data.mac;
        }
        #endregion
        #region Delete
        [HttpDelete]
        public string delete(string id)
        {
            return string.Format("成功刪除-{0}", id);
        }
        #endregion
    }
}
