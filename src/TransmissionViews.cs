/*
 * Splits fourteen Revit view types between an included table and an excluded table, each mapping a
 * type name to its ViewType, so each known type sits in exactly one of them. All types start
 * included, and excludeViewType and includeViewType move an entry across.
 * setTransmissionViewsByJournal rebuilds the split from journal key/value pairs. The name lists,
 * getViewTypeNameList and ToString read both tables back as "name:true" or "name:false" text.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Autodesk.Revit.DB;

namespace eTransmitForRevitDB
{
    public class TransmissionViews
    {
        /// <summary>
        /// Maps each kept type name to its ViewType; it starts with all fourteen entries and is
        /// replaced, not cleared, on reset.
        /// </summary>
        Hashtable m_includedViews;
        Hashtable m_excludedViews;
        bool m_deleteViewsNotOnsheets;

        public TransmissionViews()
        {
            initializeIncludedViews();
            m_excludedViews = new Hashtable();
            m_deleteViewsNotOnsheets = false;
        }

        public void setTransmissionViewsByJournal(IDictionary<string, string> journalData)
        {
            // Resetting first means any type not marked "no" in this journal ends up included,
            // whatever earlier calls excluded.
            initializeIncludedViews();
            m_excludedViews.Clear();
            string ifIncluded = "";
            // Iterates over a copied key list because excludeViewType removes from
            // m_includedViews, and changing a Hashtable while enumerating it throws
            // InvalidOperationException.
            List<string> viewTypeNames = getIncludedTypeNames();
            foreach (string viewType in viewTypeNames)
            {
                if (journalData.TryGetValue(viewType, out ifIncluded))
                {
                    // Only the exact, case-sensitive value "no" excludes; a missing key or any
                    // other value leaves the type included.
                    if(ifIncluded.CompareTo("no") == 0)
                      excludeViewType(viewType);
                }
            }
        }

        /// <summary>
        /// Uses a prefix match against names in both tables, so a known name followed by extra
        /// text, such as a "name:true" entry from getViewTypeNameList, still counts as recognised.
        /// </summary>
        public bool checkViewTypeName(string name)
        {
            foreach(string viewName in m_includedViews.Keys)
            {
                if (name.StartsWith(viewName)) return true;
            }
            foreach (string viewName in m_excludedViews.Keys)
            {
                if (name.StartsWith(viewName)) return true;
            }
            return false;
        }

        public void setOneViewType(string typeName, string ifIncluded)
        {
            // Only the exact string "true" includes; every other value, such as "True" or "false",
            // excludes.
            if (ifIncluded.CompareTo("true") == 0)
                includeViewType(typeName);
            else
                excludeViewType(typeName);
        }

        public System.Collections.Generic.List<ViewType> getExcludedviews()
        {
            var views = new System.Collections.Generic.List<ViewType>();

            foreach (ViewType v in m_excludedViews.Values)
            {
                views.Add(v);
            }
            return views;
        }
        public System.Collections.Generic.List<string> getExcludedTypeNames()
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (string k in m_excludedViews.Keys)
            {
                names.Add(k);
            }
            return names;
        }

        public System.Collections.Generic.List<string> getIncludedTypeNames()
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (string k in m_includedViews.Keys)
            {
                names.Add(k);
            }
            return names;
        }
        public System.Collections.Generic.List<string> getViewTypeNameList()
        {
            var names = new System.Collections.Generic.List<string>();
            string nameValue = "";

            // Included names come first, but within each table the order follows Hashtable
            // enumeration and is not fixed.
            foreach (string k in m_includedViews.Keys)
            {
                nameValue = k + ":true";
                names.Add(nameValue);
            }

            foreach (string k in m_excludedViews.Keys)
            {
                nameValue = k + ":false";
                names.Add(nameValue);
            }
            return names;
        }
        
        public override string ToString()
        {
            string viewNames = "";

            foreach (string k in m_includedViews.Keys)
            {
                // Each entry ends with a newline, so a non-empty result carries a trailing newline
                // after the last type.
                viewNames = viewNames + k + ":true\n";
            }

            foreach (string k in m_excludedViews.Keys)
            {
                viewNames = viewNames + k + ":false\n";
            }

            return viewNames;
        }

        public bool ifIncluded(string name)
        {
            return m_includedViews.ContainsKey(name);
        }

        public bool ifExcluded(string name)
        {
            return m_excludedViews.ContainsKey(name);
        }

        public void excludeViewType(string name)
        {
            // A name not in the included table, whether unknown or already excluded, is ignored,
            // so repeating the call changes nothing.
            if (m_includedViews.ContainsKey(name))
            {
                m_excludedViews.Add(name, m_includedViews[name]);
                m_includedViews.Remove(name);
            }
        }

        public void includeViewType(string name)
        {
            // Mirrors excludeViewType: only a currently excluded name moves back, and it keeps its
            // ViewType value.
            if (m_excludedViews.ContainsKey(name))
            {
                m_includedViews.Add(name, m_excludedViews[name]);
                m_excludedViews.Remove(name);
            }
        }

        private void initializeIncludedViews()
        {
            // Builds a new table rather than calling Clear, so every reset restores the full set
            // of fourteen types.
            m_includedViews = new Hashtable();
            m_includedViews.Add(eTransmitResourceForDb.ThreeDViews, ViewType.ThreeD);
            m_includedViews.Add(eTransmitResourceForDb.AreaPlans, ViewType.AreaPlan);
            m_includedViews.Add(eTransmitResourceForDb.CeilingPlans, ViewType.CeilingPlan);
            m_includedViews.Add(eTransmitResourceForDb.Details, ViewType.Detail);
            m_includedViews.Add(eTransmitResourceForDb.DraftingViews, ViewType.DraftingView);
            m_includedViews.Add(eTransmitResourceForDb.Elevations, ViewType.Elevation);
            m_includedViews.Add(eTransmitResourceForDb.FloorPlans, ViewType.FloorPlan);
            m_includedViews.Add(eTransmitResourceForDb.ColumnSchedules, ViewType.ColumnSchedule);
            m_includedViews.Add(eTransmitResourceForDb.Legends, ViewType.Legend);
            m_includedViews.Add(eTransmitResourceForDb.Renderings, ViewType.Rendering);
            m_includedViews.Add(eTransmitResourceForDb.Schedules, ViewType.Schedule);
            m_includedViews.Add(eTransmitResourceForDb.Sections, ViewType.Section);
            m_includedViews.Add(eTransmitResourceForDb.EngineeringPlans, ViewType.EngineeringPlan);
            m_includedViews.Add(eTransmitResourceForDb.Walkthroughs, ViewType.Walkthrough);
        }

        /// <summary>
        /// This is a plain flag that the constructor sets to false; setTransmissionViewsByJournal
        /// does not change it.
        /// </summary>
        public bool DeleteViewsNotOnsheets
        {
            get
            {
                return m_deleteViewsNotOnsheets;
            }
            set
            {
                m_deleteViewsNotOnsheets = value;
            }
        }
    }
}
