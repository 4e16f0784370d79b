/*
 * Looks up help-page text for controllers, actions, parameters and return values in an XML
 * documentation file loaded once in the constructor. Each public method builds the member id that
 * file uses, with T: for types and M: for methods plus a parenthesized list of parameter types,
 * and asks GetTag for the summary, param or returns child of the matching member element. GetTag
 * returns the trimmed text, or null when the id or the node is missing.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Xml.XPath;

namespace LandeTo.Areas.HelpPage
{
    /// <summary>
    /// 由建置產生之 XML 文件註解取得 API 說明
    /// </summary>
    public class XmlDocumentationProvider : IDocumentationProvider
    {
        private readonly XPathNavigator documentNavigator;

        public XmlDocumentationProvider(string documentPath)
        {
            documentNavigator = new XPathDocument(documentPath).CreateNavigator();
        }

        public string GetDocumentation(HttpControllerDescriptor controllerDescriptor)
        {
            return GetTag("T:" + GetTypeName(controllerDescriptor.ControllerType), "summary");
        }

        public string GetDocumentation(HttpActionDescriptor actionDescriptor)
        {
            return GetTag(GetMethodMemberName(actionDescriptor), "summary");
        }

        public string GetDocumentation(HttpParameterDescriptor parameterDescriptor)
        {
            return GetTag(GetMethodMemberName(parameterDescriptor.ActionDescriptor), "param[@name='" + parameterDescriptor.ParameterName + "']");
        }

        public string GetResponseDocumentation(HttpActionDescriptor actionDescriptor)
        {
            return GetTag(GetMethodMemberName(actionDescriptor), "returns");
        }

        private string GetTag(string memberName, string tag)
        {
            if (memberName == null)
            {
                return null;
            }
            XPathNavigator node = documentNavigator.SelectSingleNode("/doc/members/member[@name='" + memberName + "']/" + tag);
            return node?.Value.Trim();
        }

        private static string GetMethodMemberName(HttpActionDescriptor actionDescriptor)
        {
            // Only reflected actions carry a MethodInfo; any other descriptor yields null, which
            // GetTag turns into null documentation.
            MethodInfo method = (actionDescriptor as ReflectedHttpActionDescriptor)?.MethodInfo;
            if (method == null)
            {
                return null;
            }
            string name = "M:" + GetTypeName(method.DeclaringType) + "." + method.Name;
            ParameterInfo[] parameters = method.GetParameters();
            // Example: Get(int id) on N.C becomes M:N.C.Get(System.Int32), while a parameterless
            // method gets no parentheses at all.
            return parameters.Length == 0 ? name : name + "(" + string.Join(",", parameters.Select(p => GetTypeName(p.ParameterType))) + ")";
        }

        private static string GetTypeName(Type type)
        {
            if (!type.IsGenericType)
            {
                // FullName separates nested types with '+', but documentation ids use '.', so A+B
                // becomes A.B.
                return type.FullName.Replace('+', '.');
            }
            string genericName = type.GetGenericTypeDefinition().FullName;
            // Cuts the arity suffix: List`1 with an Int32 argument becomes
            // System.Collections.Generic.List{System.Int32}, and arguments recurse through
            // GetTypeName.
            genericName = genericName.Substring(0, genericName.IndexOf('`'));
            return genericName + "{" + string.Join(",", type.GetGenericArguments().Select(GetTypeName)) + "}";
        }
    }
}
