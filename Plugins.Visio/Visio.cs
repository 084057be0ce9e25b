/*
 * Registers a document retriever with persistent caching in the plugin host. For a matching
 * process, RetrieveDocument fetches a running COM object and walks from it to a document object
 * through late-bound calls. It builds a DocumentInfo from that object and caches it under the
 * window title. Every dynamic call goes through a CallSite kept in CallSiteCache, created on first
 * use and reused after. A finally block tests the COM reference and hands it to a Marshal member.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.CSharp.RuntimeBinder;

namespace Plugins.Visio;

[Plugin]
public class PluginRegistrator
{
    public PluginRegistrator(IServiceRegistry serviceRegistry)
    {
        serviceRegistry.RegisterInstance<IDocumentRetreiver>(new VisioRetriever());
    }
}

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Persistent)]
public class VisioRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// 0x8001010A is the COM HRESULT a busy server returns to ask the caller to retry later.
    /// </summary>
    private const uint RpcServerCallRetryLater = 2147549450u;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // Both the expected process name and the StringComparison come from lookups, so the case
        // rules of the match depend on DataStore entry 0.
        return string.Equals(application.ProcessName, ResourceStrings.GetString(6627), (StringComparison)DataStore.GetInt(0));
    }

    protected override DocumentInfo RetrieveDocument(ApplicationInfo application)
    {
        try
        {
            // Each result, null included, is stored under the window title, so a later busy-server
            // failure can fall back to it.
            return cache[application.WindowTitle] = RetrieveDocumentInfoFromVisio();
        }
        catch (COMException e) when ((uint)e.ErrorCode == RpcServerCallRetryLater)
        {
            // Only the retry-later HRESULT is caught, and any other COMException propagates. With
            // no earlier entry for this title, null is returned.
            return cache.GetValueOrDefault(application.WindowTitle);
        }
    }

    private DocumentInfo RetrieveDocumentInfoFromVisio()
    {
        object visio = null;
        try
        {
            // If this throws, visio stays null and the finally block still runs.
            visio = MarshalEx.GetActiveObject(ResourceStrings.GetString(6649));

            // Each site is bound once and then kept in a static field, so later calls skip
            // binding. The two wrapper sites are separate fields even though both use name id
            // 6552.
            CallSiteCache.InvokeWrapperExtension ??= CreateStaticInvoke(6552);
            CallSiteCache.ReadFirstMember ??= CreateGetMember(6539);
            object mArDocs = CallSiteCache.ReadFirstMember.Target(CallSiteCache.ReadFirstMember,
                CallSiteCache.InvokeWrapperExtension.Target(CallSiteCache.InvokeWrapperExtension, typeof(ReflectionDynamicWrapperExtension), visio));

            CallSiteCache.InvokeWrapperSecond ??= CreateStaticInvoke(6552);
            CallSiteCache.ReadSecondMember ??= CreateGetMember(6551);
            object doc = CallSiteCache.ReadSecondMember.Target(CallSiteCache.ReadSecondMember,
                CallSiteCache.InvokeWrapperSecond.Target(CallSiteCache.InvokeWrapperSecond, typeof(ReflectionDynamicWrapperExtension), mArDocs));

            // The static call on string receives the document object. When the unary test on its
            // result is true, no document is reported, and the caller caches that null.
            CallSiteCache.InvokeFileName ??= CreateStaticInvoke(6574);
            CallSiteCache.NegateFirstTest ??= CreateTest();
            if (CallSiteCache.NegateFirstTest.Target(CallSiteCache.NegateFirstTest,
                    CallSiteCache.InvokeFileName.Target(CallSiteCache.InvokeFileName, typeof(string), doc)))
                return null;

            CallSiteCache.InvokeBaseName ??= CreateStaticInvoke(6588);
            CallSiteCache.ConvertDocumentGroup ??= CreateStringConversion();
            CallSiteCache.ConvertDocumentName ??= CreateStringConversion();

            // The group name comes from a static Path member applied to the document, and the name
            // from converting the document itself to string.
            return new DocumentInfo
                             {
                                 DocumentGroupName = CallSiteCache.ConvertDocumentGroup.Target(CallSiteCache.ConvertDocumentGroup,
                                     CallSiteCache.InvokeBaseName.Target(CallSiteCache.InvokeBaseName, typeof(Path), doc)),
                                 DocumentName = CallSiteCache.ConvertDocumentName.Target(CallSiteCache.ConvertDocumentName, doc),
                                 DocumentType = ResourceStrings.GetString(6576)
                             };
        }
        finally
        {
            // Runs on success, on the early return and on exceptions alike, including when visio
            // is still null.
            CallSiteCache.CompareObjectsEqual ??= CallSite<Func<CallSite, object, object, object>>.Create(
                Binder.BinaryOperation(BinderFlags(1), (ExpressionType)DataStore.GetInt(7), typeof(VisioRetriever),
                    new[] { ArgumentInfo(1), ArgumentInfo(4) }));
            CallSiteCache.NegateSecondTest ??= CreateTest();
            if (CallSiteCache.NegateSecondTest.Target(CallSiteCache.NegateSecondTest,
                    CallSiteCache.CompareObjectsEqual.Target(CallSiteCache.CompareObjectsEqual, visio, null)))
            {
                // Unlike the other sites, this binds a call whose result is discarded, hence the
                // Action delegate.
                CallSiteCache.ReleaseComObject ??= CallSite<Action<CallSite, Type, object>>.Create(
                    Binder.InvokeMember(BinderFlags(8), ResourceStrings.GetString(6464), null, typeof(VisioRetriever),
                        new[] { ArgumentInfo(5), ArgumentInfo(1) }));
                CallSiteCache.ReleaseComObject.Target(CallSiteCache.ReleaseComObject, typeof(Marshal), visio);
            }
        }
    }

    /// <summary>
    /// Binder flags, argument flags and operator kinds are all read from DataStore by key rather
    /// than written as constants.
    /// </summary>
    private static CSharpBinderFlags BinderFlags(int key)
    {
        return (CSharpBinderFlags)DataStore.GetInt(key);
    }

    private static CSharpArgumentInfo ArgumentInfo(int flagsKey)
    {
        return CSharpArgumentInfo.Create((CSharpArgumentInfoFlags)DataStore.GetInt(flagsKey), null);
    }

    private static CallSite<Func<CallSite, object, object>> CreateGetMember(int nameId)
    {
        return CallSite<Func<CallSite, object, object>>.Create(
            Binder.GetMember(BinderFlags(1), ResourceStrings.GetString(nameId), typeof(VisioRetriever),
                new[] { ArgumentInfo(1) }));
    }

    /// <summary>
    /// At call time the first argument is a Type, which receives the static member named by nameId,
    /// and the second is the object passed to it.
    /// </summary>
    private static CallSite<Func<CallSite, Type, object, object>> CreateStaticInvoke(int nameId)
    {
        return CallSite<Func<CallSite, Type, object, object>>.Create(
            Binder.InvokeMember(BinderFlags(1), ResourceStrings.GetString(nameId), null, typeof(VisioRetriever),
                new[] { ArgumentInfo(5), ArgumentInfo(1) }));
    }

    private static CallSite<Func<CallSite, object, bool>> CreateTest()
    {
        return CallSite<Func<CallSite, object, bool>>.Create(
            Binder.UnaryOperation(BinderFlags(1), (ExpressionType)DataStore.GetInt(6), typeof(VisioRetriever),
                new[] { ArgumentInfo(1) }));
    }

    private static CallSite<Func<CallSite, object, string>> CreateStringConversion()
    {
        return CallSite<Func<CallSite, object, string>>.Create(
            Binder.Convert(BinderFlags(1), typeof(string), typeof(VisioRetriever)));
    }

    /// <summary>
    /// Instance-level and never pruned here, so it gains one entry for each distinct window title
    /// seen.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> cache = new Dictionary<string, DocumentInfo>();

    /// <summary>
    /// The fields are static, so all VisioRetriever instances share the sites. Each stays null
    /// until its first use in RetrieveDocumentInfoFromVisio.
    /// </summary>
    private static class CallSiteCache
    {
        public static CallSite<Func<CallSite, Type, object, object>> InvokeWrapperExtension;
        public static CallSite<Func<CallSite, object, object>> ReadFirstMember;
        public static CallSite<Func<CallSite, Type, object, object>> InvokeWrapperSecond;
        public static CallSite<Func<CallSite, object, object>> ReadSecondMember;
        public static CallSite<Func<CallSite, Type, object, object>> InvokeFileName;
        public static CallSite<Func<CallSite, object, bool>> NegateFirstTest;
        public static CallSite<Func<CallSite, Type, object, object>> InvokeBaseName;
        public static CallSite<Func<CallSite, object, string>> ConvertDocumentGroup;
        public static CallSite<Func<CallSite, object, string>> ConvertDocumentName;
        public static CallSite<Func<CallSite, object, object, object>> CompareObjectsEqual;
        public static CallSite<Func<CallSite, object, bool>> NegateSecondTest;
        public static CallSite<Action<CallSite, Type, object>> ReleaseComObject;
    }
}
