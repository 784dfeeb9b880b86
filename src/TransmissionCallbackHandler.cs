using System;

using System.Collections.Generic;



namespace eTransmitForRevitDB

{
    /// <summary>
    /// This is the callback handler. The caller should subclass this and use any methods you need from 
    /// the list below.
    /// </summary>
    public class TransmissionCallbackHandler
    {
        //<summary>
        //Callback method called before transmitting package
        //</summary>
        //<param name="graph">A handle to the graph of files</param>
        //<param name="options">A transmission option object we can edit to change how transmit actually behaves.
        //Some members of this class, such as the list of highest level files, is readonly.</param>
        public virtual void PreTransmitPackage(ref TransmissionGraph graph, ref TransmissionOptions options)
        {
        }

        ///<summary>
        ///Callback method called after transmitting package
        ///</summary>
        ///<param name="graph">A handle to the graph of files</param>
        ///<param name="options">A handle to the options we used to control the transmission process.</param>
        public virtual void PostTransmitPackage(TransmissionGraph graph, TransmissionOptions options)
        {
        }

        //<summary>
        //Callback method called before transmitting file
        //</summary>
        //<param name="file">A currently transmitting file.</param>
        //<param name="graph">A handle to the single entry point of all files to be transmitted</param>
        public virtual void PreTransmitFile(ref AReferencedFile file, ref TransmissionGraph graph)
        {
        }

        ///<summary>
        ///Callback method called after transmitting a file.
        ///</summary>
        ///<param name="file">The transmitted file.</param>
        ///<param name="graph">A handle to the graph of files..</param>
        public virtual void PostTransmitFile(AReferencedFile file, TransmissionGraph graph)
        {
        }

        ///<summary>
        ///If while transmitting an error is encountered the error handler will be called. The caller has the option to set an ErrorHandlerResult to
        ///tell the process how to respond.
        ///</summary>
        ///<param name="file">The unsuccessfully transmitted file. You can change path on this object to try transmitting it to another path.</param>
        ///<param name="graph">A handle to the list of files.</param>
        public virtual ErrorHandlerResult HandleTransmissionError(ref AReferencedFile file, ref TransmissionGraph graph)
        {
            // The default is to skip the failing file and continue with the others.
            return ErrorHandlerResult.SkipThisFile;
        }

        ///<summary>
        ///Return true if you would like to cancel the process, false otherwise.
        ///</summary>
        public virtual Boolean CancelOperation()
        {
            // Never cancels unless overridden.
            return false;
        }
    }



    //<summary>
    //An internal node. Each node represents a file whose path is found in one of the top level files, or
    // files one of those files refers to.
    // We keep track of the children and parents of each node so we can traverse the graph.
    //</summary>
    internal class TransmissionNode
    {
        internal TransmissionNode(AReferencedFile aFile)
        {
            m_file = aFile;
            m_parentIndices = new List<Int32>();
            m_childIndices = new List<Int32>();
        }

        internal void AddParent(Int32 parent)
        {
            m_parentIndices.Add(parent);
        }

        internal void AddChild(Int32 child)
        {
            m_childIndices.Add(child);
        }

        internal List<Int32> GetChildIndices()
        {
            return m_childIndices;
        }

        internal List<Int32> GetParentIndices()
        {
            return m_parentIndices;
        }

        internal AReferencedFile GetReferencedFile()
        {
            return m_file;
        }

        public override string ToString()
        {
            // One block per node; the parent and child index lists are separated by spaces.
            string returnString = base.ToString() + "\n";
            returnString += m_file.ToString();
            returnString += "Parents at indices ";
            foreach (Int32 idx in m_parentIndices)
            {
                returnString += idx.ToString() + " ";
            }
            returnString += "Children at indices ";
            foreach (Int32 idx in m_childIndices)
            {
                returnString += idx.ToString() + " ";
            }
            returnString += "\n";

            return returnString;
        }

        private eTransmitForRevitDB.AReferencedFile m_file;
        private List<Int32> m_childIndices;
        private List<Int32> m_parentIndices;
    }
}
