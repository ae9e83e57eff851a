/*
 * Builds, for each request, a dictionary of remote root references keyed by item id and stores it
 * in HttpContext.Items under "knownRoots" before calling the next middleware. Entries come from
 * request cookies whose names start with "sfroot", then from the "root" query value, then from the
 * "iospath" query value. Each value is decoded on its own, and a decoding exception is swallowed,
 * so a bad value just adds nothing. SaveConnectorRootsFilter later reads the same Items entry and
 * writes it back as cookies, and UseConnectorRoot adds this middleware to the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    public class ConnectorRootMiddleware
    {
        private readonly RequestDelegate _next;

        public ConnectorRootMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async System.Threading.Tasks.Task InvokeAsync(HttpContext context)
        {
            // The full encoded request URL is used only by AddIosRoot, which passes it to
            // DecodeiOS.
            var requestUri = new Uri(context.Request.GetEncodedUrl());

            // Keys are item ids; ids of the same path are one key.
            var knownRoots = new Dictionary<string, RemoteReference>(ItemIdComparer.Instance);

            // FirstOrDefault gives null when a parameter is absent, and the Add methods treat null
            // as nothing to add.
            var root = context.Request.Query["root"].FirstOrDefault();
            var iOSroot = context.Request.Query["iospath"].FirstOrDefault();
            // Order sets precedence: cookies, then the root parameter, then the iOS path; a later
            // source overwrites an earlier entry with the same key, and the iOS path keeps the
            // symbolic link of the root it replaces.
            AddFromCookies(knownRoots, context);
            AddRoot(knownRoots, root);
            AddIosRoot(knownRoots, iOSroot, requestUri);

            // The dictionary is stored even when it is empty, so later code finds the entry for
            // every request that passes through here.
            context.Items["knownRoots"] = knownRoots;

            await _next.Invoke(context);
        }

        /// <summary>
        /// Decodes the root query value and stores it under its ChildItemId, replacing any cookie
        /// entry for the same id. The ContainsKey branch has the same effect as a plain indexer
        /// assignment.
        /// </summary>
        private static void AddRoot(Dictionary<string, RemoteReference> knownRoots, string root)
        {
            if (root != null)
            {
                try
                {
                    var remoteRefRoot = RemoteReference.Decode(root);
                    if (remoteRefRoot != null)
                    {
                        if (knownRoots.ContainsKey(remoteRefRoot.ChildItemId))
                            knownRoots[remoteRefRoot.ChildItemId] = remoteRefRoot;
                        else
                            knownRoots.Add(remoteRefRoot.ChildItemId, remoteRefRoot);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Decodes the iOS path against the request URL and stores it under its ChildItemId, so it
        /// always replaces an earlier entry for that id.
        /// </summary>
        private static void AddIosRoot(Dictionary<string, RemoteReference> knownRoots, string iOSroot, Uri requestUri)
        {
            if (iOSroot != null)
            {
                try
                {
                    var remoteRefIosroot = RemoteReference.DecodeiOS(requestUri, iOSroot);
                    if (remoteRefIosroot != null)
                    {
                        //	Ensure requested root retains original symLink
                        if (remoteRefIosroot.SymbolicLinkParent == null && knownRoots.ContainsKey(remoteRefIosroot.ChildItemId))
                        {
                            // Inherits the symbolic link parent from the cookie or root entry
                            // being replaced, which may itself be null.
                            remoteRefIosroot.SymbolicLinkParent = knownRoots[remoteRefIosroot.ChildItemId].SymbolicLinkParent;

                            //	Ensure we have non-default URL for back-compatibility
                            if (remoteRefIosroot.SymbolicLinkParent != null && remoteRefIosroot.SymbolicLinkParent.AbsolutePath.TrimEnd('/').Length == 0)
                            {
                                // A parent whose path is empty or only slashes is rebuilt from its
                                // scheme and authority plus /sf/v3/Items(SymbolicLinkId), using
                                // the decoded reference's SymbolicLinkId.
                                var newUrl = remoteRefIosroot.SymbolicLinkParent.GetLeftPart(UriPartial.Authority) + "/sf/v3/Items(" + remoteRefIosroot.SymbolicLinkId + ")";
                                remoteRefIosroot.SymbolicLinkParent = new Uri(newUrl);
                            }
                        }

                        knownRoots[remoteRefIosroot.ChildItemId] = remoteRefIosroot;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The key is the cookie name after "sfroot", not the decoded reference's ChildItemId. For
        /// example, cookie "sfrootabc" is stored under "abc". A name that is exactly "sfroot", or
        /// that ends with it, is skipped.
        /// </summary>
        private static void AddFromCookies(Dictionary<string, RemoteReference> knownRoots, HttpContext context)
        {
            foreach (var key in context.Request.Cookies.Keys)
            {
                if (key.StartsWith("sfroot") && !key.EndsWith("sfroot"))
                {
                    try
                    {
                        // A cookie with no value is decoded as an empty string instead of null.
                        var remoteRef = RemoteReference.Decode(context.Request.Cookies[key] ?? string.Empty);
                        if (remoteRef != null)
                        {
                            var childItemId = key.Substring("sfroot".Length);
                            knownRoots[childItemId] = remoteRef;
                        }
                    }
                    catch { }
                }
            }
        }
    }

    public static class ConnectorRootMiddlewareExtensions
    {
        /// <summary>
        /// Registering through UseMiddleware lets the framework pass the next delegate into the
        /// constructor.
        /// </summary>
        public static IApplicationBuilder UseConnectorRoot(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ConnectorRootMiddleware>();
        }
    }
}
