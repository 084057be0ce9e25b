using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;


namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Global)]
public class InventorRetriever: DocumentRetreiverBase
{
    private readonly Dictionary<string, DocumentInfo> knownDocuments = new Dictionary<string, DocumentInfo>();
    private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;


    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo RetrieveDocument(ApplicationInfo application)
    {
        try
        {
            return knownDocuments[application.WindowTitle] = GetActiveDocument();
        }
        catch (COMException e) when ((uint)e.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
        {
            return knownDocuments.GetValueOrDefault(application.WindowTitle);
        }
    }

    private DocumentInfo GetActiveDocument()
    {
        DocumentInfo docInfoResult;
        dynamic inventorApplication = null;

        try
        {
            inventorApplication = MarshalEx.GetActiveObject("Inventor.Application");

            dynamic inventorDocument = ReflectionDynamicWrapperExtension.AsDynamicWrapper(inventorApplication).ActiveDocument;
            dynamic fullDocumentName = ReflectionDynamicWrapperExtension.AsDynamicWrapper(inventorDocument).FullDocumentName;
            if (string.IsNullOrEmpty(fullDocumentName))
            {
                docInfoResult = null;
            }
            else
            {
                docInfoResult = new DocumentInfo();
                docInfoResult.DocumentGroupName = Path.GetFileNameWithoutExtension(fullDocumentName);
                docInfoResult.DocumentName = fullDocumentName;
                docInfoResult.DocumentType = "Design";
            }
        }
        finally
        {
            if (inventorApplication != null)
            {
                Marshal.ReleaseComObject(inventorApplication);
            }
        }

        return docInfoResult;
    }
}
