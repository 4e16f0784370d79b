/*
 * Minimal controller for checking that the API answers. It has no [Authorize]; the list GET
 * returns two fixed strings and the id GET returns "value", while POST, PUT and DELETE do nothing.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace LandeTo.Controllers
{
    public class TestController : ApiController
    {
        // GET api/<controller>
        public IEnumerable<string> Get()
        {

            return new string[] { "測試成功1", "若看到這個代表測試成功" };
        }

        // GET api/<controller>/5
        public string Get(int id)
        {
            return "value";
        }

        // POST api/<controller>
        public void Post([FromBody]string value)
        {
        }

        // PUT api/<controller>/5
        public void Put(int id, [FromBody]string value)
        {
        }

        // DELETE api/<controller>/5
        public void Delete(int id)
        {
        }
    }
}
