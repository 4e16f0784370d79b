// Stand-in for System.Web.Http.OData.Delta<T> of ASP.NET Web API OData v3 (Microsoft.AspNet.WebApi.OData),
// which is not served here. It records the properties a JSON body sets and copies them onto an object by Patch.
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json.Linq;

namespace System.Web.Http.OData
{
    public class Delta<TEntityType> : DynamicObject where TEntityType : class
    {
        private readonly Dictionary<string, object> changed = new Dictionary<string, object>();

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            if (typeof(TEntityType).GetProperty(binder.Name) != null)
            {
                changed[binder.Name] = value;
            }
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return changed.TryGetValue(binder.Name, out result);
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return changed.Keys;
        }

        /// <summary>
        /// Copies the properties set in the request onto original.
        /// </summary>
        public void Patch(TEntityType original)
        {
            foreach (KeyValuePair<string, object> change in changed)
            {
                Reflection.PropertyInfo property = typeof(TEntityType).GetProperty(change.Key);
                property.SetValue(original, change.Value == null ? null : JToken.FromObject(change.Value).ToObject(property.PropertyType));
            }
        }
    }
}
