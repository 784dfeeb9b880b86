using System;

using System.Collections.Generic;

using System.Linq;


using System.IO;



using Autodesk.Revit;

using Autodesk.Revit.Attributes;

using Autodesk.Revit.DB;

namespace eTransmitForRevitDB
{
    /// <summary>
    /// Opens each file detached from its central model, applies the transmission options and saves
    /// it in place. Subscribes to FailuresProcessing on construction, so stopProcessingErrors must
    /// be called when the run ends or the handler stays attached to the application.
    /// </summary>
    public class eTransmitUpgradeOMatic
    {
        public eTransmitUpgradeOMatic(Autodesk.Revit.ApplicationServices.Application revitApp)
        {
            m_revitApp = revitApp;
            // The same delegate instance is kept so that stopProcessingErrors can unsubscribe it;
            // removing a new delegate built from the same method also works, but keeping one makes
            // the pairing explicit.
            m_handler =new EventHandler<Autodesk.Revit.DB.Events.FailuresProcessingEventArgs>(revitDoc_failureProcessing) ;
            m_revitApp.FailuresProcessing += m_handler;
            m_errors = new Dictionary<string, HashSet<FailureStorage>>();
        }

        //The internal Revit application
        private Autodesk.Revit.ApplicationServices.Application m_revitApp;

        //One or more documents could fail to upgrade. For each file which fails to upgrade we can store the document as the key and
        //a hashset of FailureStorage objects each of which contains a description of one error or warning.
        private Dictionary<string, HashSet<FailureStorage>> m_errors;

        //The name of the current document which is undergoing the upgrade process. Failure messages can be attached to
        //a different document than this, in which case we can use the CurrentDocName as the key when putting the message in the
        //m_errors dictionary.
        private string m_currentDocName;

        //This is the event handler for the Revit API failureProcessing event.
        private System.EventHandler<Autodesk.Revit.DB.Events.FailuresProcessingEventArgs> m_handler;

        /// <summary>
        /// Keyed by user-visible path. Every file passed to openUpgradeSave gets an entry, even one
        /// that opens and processes without failures, so an empty set means nothing was reported.
        /// </summary>
        public Dictionary<string, HashSet<FailureStorage>> Errors
        {
            get { return m_errors; }
        }

        /// <summary>
        /// Must be set before any transaction runs on a document, because the failure handler looks
        /// up m_errors by this key and a missing key throws inside the handler.
        /// </summary>
        public string CurrentDocName
        {
            get
            {
                return m_currentDocName;
            }

            set
            {
                m_currentDocName = value;
            }
        }

        //Given a model path, open a Revit document and process the document according the the Transmission Options.
        //For example, one option is to remove all but viewsheets, so we would get the sheets to keep, then check all views to
        //see they are parented by a sheet, otherwise delete the view.
        public UpgradeFailureType openUpgradeSave(Autodesk.Revit.DB.ModelPath path, TransmissionOptions options)
        {
            // Used as the error key, as the journal text and as the save target, so the file is
            // overwritten at its own location.
            string docPath = Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(path);

            try
            {
                //mark documents as transmitted
                Autodesk.Revit.DB.TransmissionData tData = Autodesk.Revit.DB.TransmissionData.ReadTransmissionData(path);
                // Files without transmission data are still opened and processed; only the marking
                // step is skipped.
                if (tData != null)
                {
                    ICollection<ElementId> collecRefs = tData.GetAllExternalFileReferenceIds();

                    //change referencing model pathes to normal local pathes (avoid of problem with "*Autosave".rvt)
                    foreach (ElementId refId in collecRefs)
                    {
                        Autodesk.Revit.DB.ExternalFileReference extRef = tData.GetDesiredReferenceData(refId);
                        Autodesk.Revit.DB.ExternalFileReferenceType extRefType = extRef.ExternalFileReferenceType;
                        if ((extRefType == ExternalFileReferenceType.DWFMarkup) ||
                            (extRefType == ExternalFileReferenceType.Decal) ||
                            (extRefType == ExternalFileReferenceType.RevitLink))
                        {
                            // Rewrites the desired path with its current value and type, with the
                            // final flag false, so only these three reference kinds are touched.
                            tData.SetDesiredReferenceData(refId, extRef.GetPath(), extRef.PathType, false);
                        }
                    }


                    tData.IsTransmitted = true;
                    // Written before the document is opened, so the mark is on disk even if later
                    // steps fail.
                    Autodesk.Revit.DB.TransmissionData.WriteTransmissionData(path, tData);
                }
            }
            catch (Exception e)
            {
                // A failure here is only journaled; processing still continues with the open.
                m_revitApp.WriteJournalComment("eTransmit - can't get BasicFileInfo for document " + docPath +
                    ". Unknown problem. Extended message follows: " + e.Message, true);
            }

            //Put the key into the error dictionary.
            m_errors[docPath] = new HashSet<FailureStorage>();
            // Set before OpenDocumentFile because opening can already raise failures that the
            // handler records under this key.
            CurrentDocName = docPath;

            //Open with detach from central (so local doc is upgraded)
            //detach and preserve worksets so we can resave without affecting the central model.
            //Note that if the central model is in a prior version, this upgrade will fail.
            Autodesk.Revit.DB.Document revitDoc = null;
            try
            {
                Autodesk.Revit.DB.OpenOptions oOpt = new Autodesk.Revit.DB.OpenOptions();
                oOpt.DetachFromCentralOption = Autodesk.Revit.DB.DetachFromCentralOption.DetachAndPreserveWorksets;
                // Discarding worksets replaces the default preserve option; either way the file no
                // longer points at its central model.
                if (options.RemoveWorksets)
                {
                    oOpt.DetachFromCentralOption = Autodesk.Revit.DB.DetachFromCentralOption.DetachAndDiscardWorksets;
                }
                revitDoc = m_revitApp.OpenDocumentFile(path, oOpt);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aEx)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to open document " + docPath +
                        " for upgrade. Extended message follows: " + aEx.Message, true);

                return UpgradeFailureType.UnableToOpenDocument;
            }
            // Checked as well as the exception, since a null result gets the same outcome.
            if (revitDoc == null)
            {
                return UpgradeFailureType.UnableToOpenDocument;
            }

            // The first failing step's value is kept; the later steps still run.
            UpgradeFailureType retVal = UpgradeFailureType.UpgradeSucceeded;

            //page removal
            if (options.SheetOptions == SheetOptions.SelectTypes)
            {
                //Remove types which are excluded in options
                retVal = keepFirstFailure(retVal, deleteCertainTypesOfView(revitDoc, options.CustomizedViewTypes.getExcludedviews(), !options.DeleteSheets));
            }

            // These checks are independent ifs, so DeleteSheets can still run after views not on
            // sheets were removed.
            if (options.SheetOptions == SheetOptions.OnlyViewsOnSheets)
            {
                //Remove views not on sheets
                retVal = keepFirstFailure(retVal, deleteViewsNotOnSheet(revitDoc));
            }

            // Runs after view filtering; sheets deleted here were still counted as keepers when
            // the views were filtered.
            if (options.DeleteSheets)
            {
                //Remove all sheets
                retVal = keepFirstFailure(retVal, deleteSheets(revitDoc));
            }

            //If the document has no user view left, add a drafting view so that it still holds a view.
            if (!checkIfHasUserViews(revitDoc))
            {
                // Runs after all deletions and before the purge, so the new drafting view and its
                // text type are in use when purging starts.
                addDraftingViewToDocument(revitDoc);
            }

            //Remove unused links, fonts, families, and so on before saving
            if (options.PurgeUnused)
            {
                // Purging runs last, after views and sheets are gone, so content that only they
                // used is now unused.
                retVal = keepFirstFailure(retVal, purgeUnused(revitDoc));
            }

            //Resave and close
            try
            {
                Autodesk.Revit.DB.SaveAsOptions asOpt = new Autodesk.Revit.DB.SaveAsOptions();
                // The file is saved over its own source path, which requires overwriting.
                asOpt.OverwriteExistingFile = true;
                // A workshared document after detaching with preserved worksets must be saved as a
                // new central to be saved at all.
                if (revitDoc.IsWorkshared)
                {
                    Autodesk.Revit.DB.WorksharingSaveAsOptions wOpt = new Autodesk.Revit.DB.WorksharingSaveAsOptions();
                    wOpt.SaveAsCentral = true;
                    asOpt.SetWorksharingOptions(wOpt);
                }

                // A failed save is reported unless an earlier step failed; the document is still
                // closed.
                revitDoc.SaveAs(docPath, asOpt);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ioEx)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to save document " + docPath +
                        " after upgrade. Extended message follows: " + ioEx.Message, true);
                retVal = keepFirstFailure(retVal, UpgradeFailureType.UnableToSaveDocument);
            }
            catch (Exception e)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to save document " + docPath +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);
                retVal = keepFirstFailure(retVal, UpgradeFailureType.UnableToSaveDocument);
            }

            try
            {
                // Close runs even if the save failed.
                revitDoc.Close();
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ioEx)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to close document " + docPath +
                        " after upgrade. Extended message follows: " + ioEx.Message, true);

                return UpgradeFailureType.UnableToCloseDocument;
            }
            catch (Exception e)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to close document " + docPath +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);
                return UpgradeFailureType.UnableToCloseDocument;
            }

            //finally remove the backup files.
            string subDirectory = "_backup";
            // Backup names follow the file name: for C:\a\b.rvt they are C:\a\b_backup,
            // C:\a\b.0001.rvt and C:\a\b.0002.rvt. Only these two numbered backups are removed.
            string directory = System.IO.Path.GetDirectoryName(docPath);
            string fileName = System.IO.Path.GetFileNameWithoutExtension(docPath);
            string backupDir = directory + "\\" + fileName + subDirectory;
            string backupFilePath1 = directory + "\\" + fileName + ".0001.rvt";
            string backupFilePath2 = directory + "\\" + fileName + ".0002.rvt";

            // Each deletion is tried in turn; the first failure returns at once and skips the
            // rest.
            if (System.IO.Directory.Exists(backupDir))
            {
                try
                {
                    System.IO.Directory.Delete(backupDir, true);
                }
                catch (Exception e)
                {
                    m_revitApp.WriteJournalComment("eTransmit - unable to delete backups of " + docPath +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);
                    return UpgradeFailureType.UnableToDeleteBackups;
                }
            }

            if (System.IO.File.Exists(backupFilePath1))
            {
                try
                {
                    System.IO.File.Delete(backupFilePath1);
                }
                catch (Exception e)
                {
                    m_revitApp.WriteJournalComment("eTransmit - unable to delete backups of " + docPath +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);
                    return UpgradeFailureType.UnableToDeleteBackups;
                }
            }

            if (System.IO.File.Exists(backupFilePath2))
            {
                try
                {
                    System.IO.File.Delete(backupFilePath2);
                }
                catch (Exception e)
                {
                    m_revitApp.WriteJournalComment("eTransmit - unable to delete backups of " + docPath +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);
                    return UpgradeFailureType.UnableToDeleteBackups;
                }
            }

            return retVal;
        }

        //Keep the value of the first step that failed; a step's own value counts only while every
        //earlier step succeeded.
        private static UpgradeFailureType keepFirstFailure(UpgradeFailureType soFar, UpgradeFailureType step)
        {
            return soFar == UpgradeFailureType.UpgradeSucceeded ? step : soFar;
        }

        //Equivalent to Revit UI Manage tab-> Purge Unused
        public UpgradeFailureType purgeUnused(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                HashSet<ElementId> previousUnused = new HashSet<ElementId>();
                // Deleting unused items can leave others unused, so the lists are rebuilt each
                // round until nothing is left or a round finds the same elements as the last.
                while (true)
                {
                    HashSet<ElementId> allUnused = new HashSet<ElementId>();
                    // A HashSet is used because the same id can appear in more than one list.
                    foreach (ElementId unUsed in doc.GetUnusedAppearances())
                    {
                        allUnused.Add(unUsed);
                    }

                    foreach (ElementId unUsed in doc.GetUnusedMaterials())
                    {
                        allUnused.Add(unUsed);
                    }

                    foreach (ElementId unUsed in doc.GetUnusedFamilies())
                    {
                        allUnused.Add(unUsed);
                    }

                    foreach (ElementId unUsed in doc.GetUnusedImportCategories())
                    {
                        allUnused.Add(unUsed);
                    }

                    foreach (ElementId unUsed in doc.GetUnusedStructures())
                    {
                        allUnused.Add(unUsed);
                    }

                    foreach (ElementId unUsed in doc.GetUnusedSymbols())
                    {
                        allUnused.Add(unUsed);
                    }

                    foreach (ElementId unUsed in doc.GetUnusedThermals())
                    {
                        allUnused.Add(unUsed);
                    }

                    // Removed last so nothing the document cannot delete is passed to Delete,
                    // which would make the whole round fail.
                    foreach (ElementId unUsed in doc.GetNonDeletableUnusedElements())
                    {
                        allUnused.Remove(unUsed);
                    }

                    // The same elements again are taken as no progress and end the loop, for
                    // example when the last round's deletion was rolled back.
                    if (allUnused.SetEquals(previousUnused) || (allUnused.Count == 0))
                    {
                        break;
                    }
                    previousUnused = allUnused;

                    // One transaction per round, so earlier rounds stay committed if a later one
                    // throws.
                    using (Transaction tr = new Transaction(doc, "etransmit purge unused"))
                    {
                        tr.Start();
                        doc.Delete(allUnused);
                        tr.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to purge unused " + doc.PathName +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);

                return UpgradeFailureType.UnableToPurgeUnused;
            }

            return UpgradeFailureType.UpgradeSucceeded;
        }

        public UpgradeFailureType deleteSheets(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                FilteredElementCollector viewSheetCollector = new FilteredElementCollector(doc);
                // Includes every ViewSheet; views placed only on them are left in the document.
                ICollection<ElementId> allSheets = viewSheetCollector.OfClass(typeof(Autodesk.Revit.DB.ViewSheet)).ToElementIds();

                using (Transaction tr = new Transaction(doc, "delete sheets"))
                {
                    tr.Start();
                    doc.Delete(allSheets);
                    tr.Commit();
                }

            }
            catch (Exception e)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to delete sheets " + doc.PathName +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);

                return UpgradeFailureType.UnableToDeleteSheets;
            }

            return UpgradeFailureType.UpgradeSucceeded;
        }

        /// <summary>
        /// Returns ids to keep, not only views on sheets: system browser views, templates, sheets,
        /// placed schedules and the primary or dependency parent of placed views. Ids may repeat,
        /// because parents are added without a duplicate check.
        /// </summary>
        public ICollection<Autodesk.Revit.DB.ElementId> getViewsOnSheets(Autodesk.Revit.DB.Document doc)
        {
            //allow for more than one sheet to parent the same view
            ICollection<ElementId> viewsOnSheets = new List<ElementId>();

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            ICollection<Element> allViews = collector.OfClass(typeof(View)).ToElements();

            collector = new FilteredElementCollector(doc);
            ICollection<Element> allViewPortsOnSheet = collector.OfClass(typeof(Viewport)).ToElements();

            collector = new FilteredElementCollector(doc);
            ICollection<Element> allScheduleOnSheet = collector.OfClass(typeof(ScheduleSheetInstance)).ToElements();

            foreach (View v in allViews)
            {
                if (null == v)
                    continue;

                ElementId eID = v.Id;

                // Skips a view already added as the parent of an earlier placed view.
                if (viewsOnSheets.Contains(eID))
                    continue;

                //system views and templates are kept on the list, so they are not deleted
                if (!isUserView(v))
                {
                    viewsOnSheets.Add(eID);
                    continue;
                }

                //always keep sheets
                if (v.ViewType == ViewType.DrawingSheet)
                {
                    viewsOnSheets.Add(eID);
                    continue;
                }

                //schedules are placed on sheets through schedule sheet instances
                if (v.ViewType == ViewType.Schedule)
                {
                    bool scheduleOnSheet = false;

                    foreach (Element e in allScheduleOnSheet)
                    {
                        ScheduleSheetInstance scheduleInstance = (ScheduleSheetInstance)e;

                        if (v.Id == scheduleInstance.ScheduleId)
                        {
                            scheduleOnSheet = true;
                            viewsOnSheets.Add(eID);
                            break;
                        }
                    }

                    // A schedule not on any schedule instance still goes through the viewport
                    // check below.
                    if (scheduleOnSheet)
                        continue;
                }

                bool viewOnSheet = IsViewOnSheet(doc, v, allViewPortsOnSheet);

                if (viewOnSheet)
                {
                    viewsOnSheets.Add(eID);

                    //also add primary - parent views
                    ElementId parent = v.GetPrimaryViewId();

                    // Parents are kept so deleting them doesn't also remove the dependent view
                    // that is on a sheet.
                    if (parent != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    {
                        viewsOnSheets.Add(parent);
                    }

                    ElementId goParent = GetParentViewId(v);

                    // GetParentViewId returns InvalidElementId, never null, for a view without a
                    // dependency parent.
                    if (goParent != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    {
                        viewsOnSheets.Add(goParent);
                    }
                }
            }

            return viewsOnSheets;
        }

        //Get all the views in the document. Call getViewsOnSheets to get the list of
        //views to keep, and delete the rest.
        public UpgradeFailureType deleteViewsNotOnSheet(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                using (Transaction t = new Transaction(doc, "delete views on sheet"))
                {
                    t.Start();

                    FilteredElementCollector viewCollector = new FilteredElementCollector(doc);
                    ICollection<Element> allViews = viewCollector.OfClass(typeof(View)).ToElements();
                    // Built inside the open transaction but before any deletion, so it sees the
                    // full set of views.
                    ICollection<ElementId> toKeep = getViewsOnSheets(doc);

                    ICollection<ElementId> toDelete = new List<ElementId>();

                    foreach (View v in allViews)
                    {
                        ElementId eId = v.Id;

                        if (toKeep.Contains(eId))
                            continue;

                        toDelete.Add(eId);
                    }

                    doc.Delete(toDelete);

                    t.Commit();
                }
            }
            catch (Exception e)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to delete views not on sheets " + doc.PathName +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);

                return UpgradeFailureType.UnableToDeleteViewsNotOnSheets;
            }

            return UpgradeFailureType.UpgradeSucceeded;
        }

        //Delete the user views whose types are excluded, optionally keeping the views placed on sheets.
        public UpgradeFailureType deleteCertainTypesOfView(Autodesk.Revit.DB.Document doc,
            List<Autodesk.Revit.DB.ViewType> viewTypeList, bool keepSheets)
        {
            try
            {
                using (Transaction t = new Transaction(doc, "delete certain types of view"))
                {
                    t.Start();

                    FilteredElementCollector viewCollector = new FilteredElementCollector(doc);
                    ICollection<Element> allViews = viewCollector.OfClass(typeof(View)).ToElements();

                    ICollection<ElementId> toDelete = new List<ElementId>();
                    ICollection<ElementId> viewsOnSheets = getViewsOnSheets(doc);

                    foreach (View v in allViews)
                    {
                        // Browser views and templates are never deleted, whatever types are
                        // excluded.
                        if (!isUserView(v))
                            continue;

                        if (viewTypeList.Contains(v.ViewType))
                        {
                            //skip a view if we want to keep sheets, and a view is a viewport
                            if (keepSheets == true)
                            {
                                if (viewsOnSheets.Contains(v.Id))
                                {
                                    continue;
                                }
                            }
                            toDelete.Add(v.Id);
                        }
                    }

                    doc.Delete(toDelete);

                    t.Commit();
                }
            }
            catch (Exception e)
            {
                m_revitApp.WriteJournalComment("eTransmit - unable to delete certain types of views " + doc.PathName +
                        " after upgrade. Unexpected error occurred. Extended message follows: " + e.Message, true);

                // Reports the same failure type as deleteViewsNotOnSheet.
                return UpgradeFailureType.UnableToDeleteViewsNotOnSheets;
            }

            return UpgradeFailureType.UpgradeSucceeded;
        }


        //Remove the failure processor. Called when the upgrade process is finished, to avoid memory leaks.
        //Failure messages from that point forward will be thrown to the normal dialog.
        public void stopProcessingErrors()
        {
            m_revitApp.FailuresProcessing -= m_handler;
        }

        //This is the event processor for the failureProcessing (error). We store information about failures or warnings
        //encountered, update our list of errors, and resolve, delete or roll back each failure.
        public void revitDoc_failureProcessing(object sender, Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e)
        {
            try
            {
                bool nothingRolledBack = true;
                bool anyResolved = false;

                FailuresAccessor failureAccessor = e.GetFailuresAccessor();
                //Get all warnings
                string docPath = CurrentDocName;
                // Throws if CurrentDocName has no entry; the catch below only journals it, and
                // failures then go unrecorded and unhandled.
                HashSet<FailureStorage> docErrors = m_errors[docPath];
                IList<FailureMessageAccessor> failMessList = failureAccessor.GetFailureMessages();
                foreach (FailureMessageAccessor failMess in failMessList)
                {
                    docErrors.Add(new FailureStorage(failMess, failureAccessor.GetDocument()));                   

                    if (failMess.GetSeverity() == FailureSeverity.DocumentCorruption)
                    {
                        nothingRolledBack = false;
                        failureAccessor.RollBackPendingTransaction();
                    }
                    else if (failMess.GetSeverity() == FailureSeverity.Warning)
                    {
                        failureAccessor.DeleteWarning(failMess);
                    }
                    else
                    {
                        if (!failMess.HasResolutions())
                        {
                            nothingRolledBack = false;
                            failureAccessor.RollBackPendingTransaction();
                        }
                        else
                        {
                            anyResolved = true;
                            failureAccessor.ResolveFailure(failMess);
                        }
                    }
                }

                // Proceed with commit is set only when some error was resolved and nothing was
                // rolled back; otherwise the default result stands.
                if (nothingRolledBack && anyResolved)
                {
                    e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
                }
            }
            catch (Exception aEx)
            {

                m_revitApp.WriteJournalComment("eTransmit - can't handle a warning or error. Extended message follows: " + aEx.Message, true);
            }
        }

        //Return true if the document holds at least one user view
        private bool checkIfHasUserViews(Autodesk.Revit.DB.Document doc)
        {
            FilteredElementCollector viewCollector = new FilteredElementCollector(doc);
            ICollection<Element> allViews = viewCollector.OfClass(typeof(View)).ToElements();
            foreach (View v in allViews)
            {
                if (isUserView(v))
                    return true;
            }

            return false;
        }

        //Add a drafting view to the document and set the text to DraftingText
        private void addDraftingViewToDocument(Autodesk.Revit.DB.Document doc)
        {
            // Returns InvalidElementId when no drafting view type exists; Create would then fail and,
            // with no catch here, the exception leaves openUpgradeSave.
            ElementId typeId = GetTypeForViewFamily(ViewFamily.Drafting, doc);
            using (Transaction t = new Transaction(doc, "add a draftview"))
            {
                t.Start();

                ViewDrafting view = ViewDrafting.Create(doc, typeId);

                TextNoteOptions opts = new TextNoteOptions();
                opts.HorizontalAlignment = HorizontalTextAlignment.Center;
                opts.TypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

                // Placed at the origin; the text gives the otherwise empty document a visible
                // content.
                Autodesk.Revit.DB.TextNote.Create(doc, view.Id, XYZ.Zero, eTransmitResourceForDb.DraftingText, opts);

                t.Commit();
            }
        }


        private ElementId GetTypeForViewFamily(ViewFamily viewFamily, Autodesk.Revit.DB.Document doc)
        {
            FilteredElementCollector viewFamilyTypeCollector = new FilteredElementCollector(doc);
            ICollection<Element> allViewFamilyTypes = viewFamilyTypeCollector.OfClass(typeof(ViewFamilyType)).ToElements();
            foreach (ViewFamilyType vft in allViewFamilyTypes)
            {
                if (vft.ViewFamily == viewFamily)
                    return vft.Id;
            }

            // The failure value used when no type of the family is found.
            return ElementId.InvalidElementId;
        }

        //Return true if a view is a user view, false if it is a browser view or a template
        private bool isUserView(View view)
        {
            if (view.ViewType == ViewType.ProjectBrowser)
                return false;

            if (view.ViewType == ViewType.SystemBrowser)
                return false;

            // A view is a user view when it is not a browser view and not a template.
            if (view.IsTemplate == false)
                return true;

            return false;
        }

        private ElementId GetParentViewId(View view)
        {
            if (null != view)
            {
                Parameter par = view.get_Parameter(BuiltInParameter.VIEW_DEPENDENCY_PARENTVIEW);

                if (par != null && par.HasValue)
                {
                    return par.AsElementId();
                }
            }
            // Also returned for a null view, so callers cannot tell the two cases apart.
            return ElementId.InvalidElementId;
        }

        //Iterate over all viewports, and see if any have our viewID in them
        //SLOW!
        private bool IsViewOnSheet(Document doc, View view, ICollection<Element> allViewPorts)
        {
            if (null == view)
                return false;

            ElementId viewId = view.Id;

            foreach (Element e in allViewPorts)
            {
                Viewport vp = (Viewport)e;

                // Linear in the number of viewports, and called once per view, so the cost grows
                // with views times viewports.
                if (vp.ViewId.Equals(viewId))
                    return true;
            }
            return false;
        }
    }


    /// <summary>
    /// Stores the description of one failure message reported while processing a document.
    /// </summary>
    public class FailureStorage
    {
        //Our constructor takes a FailureMessageAccessor and the Document as input, 
        //and parses it into a debugging friendly form for our own use.
        public FailureStorage(Autodesk.Revit.DB.FailureMessageAccessor failMess, Autodesk.Revit.DB.Document doc)
        {
            m_description = failMess.GetDescriptionText();
            m_severity = failMess.GetSeverity();
            m_hasResolutions = failMess.HasResolutions();
            // Resolution stays null when there is none.
            if (m_hasResolutions)
            {
                m_resolution = failMess.GetDefaultResolutionCaption();
            }

            m_ids = new List<string>();
            foreach (Autodesk.Revit.DB.ElementId id in failMess.GetFailingElementIds())
            {
                string resultString = id.ToString();
                Autodesk.Revit.DB.Element elem = doc.GetElement(id);
                if (null != elem)
                {
                    // Entries read "name : id", or "workset : name : id" in a workshared document;
                    // elements that no longer resolve keep just the id.
                    resultString = elem.Name + " : " + resultString;

                    //if the doc is workshared, get the workset
                    if (doc.IsWorkshared)
                    {
                        Autodesk.Revit.DB.WorksetTable wst = doc.GetWorksetTable();
                        if (null != wst)
                        {
                            Autodesk.Revit.DB.Workset ws = wst.GetWorkset(elem.WorksetId);
                            if (null != ws)
                            {
                                resultString = ws.Name + " : " + resultString;
                            }
                        }
                    }
                }
                m_ids.Add(resultString);
            }

            m_otherIds = new List<string>();
            foreach (Autodesk.Revit.DB.ElementId id in failMess.GetAdditionalElementIds())
            {
                string resultString = id.ToString();
                Autodesk.Revit.DB.Element elem = doc.GetElement(id);
                if (null != elem)
                {
                    resultString = elem.Name + " : " + resultString;

                    //if the doc is workshared, get the workset
                    if (doc.IsWorkshared)
                    {
                        Autodesk.Revit.DB.WorksetTable wst = doc.GetWorksetTable();
                        if (null != wst)
                        {
                            Autodesk.Revit.DB.Workset ws = wst.GetWorkset(elem.WorksetId);
                            if (null != ws)
                            {
                                resultString = ws.Name + " : " + resultString;
                            }
                        }
                    }
                }
                m_otherIds.Add(resultString);
            }
        }

        #region Accessors
        public List<string> AdditionalElems
        {
            get { return m_otherIds; }
        }

        public List<string> Elems
        {
            get { return m_ids; }
        }

        public Autodesk.Revit.DB.FailureSeverity Severity
        {
            get { return m_severity; }
        }

        public bool HasResolutions
        {
            get { return m_hasResolutions; }
        }

        public string Description
        {
            get { return m_description; }
        }

        public string Resolution
        {
            get { return m_resolution; }
        }
        #endregion


        #region Members
        private string m_description;
        private string m_resolution;
        private bool m_hasResolutions;
        private Autodesk.Revit.DB.FailureSeverity m_severity;
        private List<string> m_ids;
        private List<string> m_otherIds;
        #endregion
    }
}
