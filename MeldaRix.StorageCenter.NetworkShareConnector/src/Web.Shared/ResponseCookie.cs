using System;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    /// <summary>
    /// A cookie to set on the response, with its name and value beside the options.
    /// </summary>
    public class ResponseCookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public SameSiteMode SameSite { get; set; }
        public DateTime Expires { get; set; }
    }
}
