/*
 * Runs the command line: it checks the arguments, makes the host application and a transmitter,
 * and prints each file that the static FileAdded event reports. It then builds the graph of the
 * given models' links, adds the extra files that the graph builder handed back, and transmits the
 * graph into the output folder. Last it prints each file's status and failure type and the graph's
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using eTransmitForRevitDB;

namespace eTransmitExample
{
    /// <summary>
    /// Plays the host: builds the graph of the models' links and transmits it into one folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // At least an output folder and one model are needed; with fewer, the usage is printed
            // and the exit code is 1.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <output folder> <model> [<model> ...]");
                return 1;
            }

            Application revitApp = new Application();
            eTransmit transmitter = new eTransmit(revitApp);
            eTransmit.FileAdded += (sender, e) => Console.WriteLine("added " + e.File.GetLongName());

            // Every argument after the first is a model; args[0] stays the output folder and is
            // used only when transmitting.
            List<ModelPath> models = args.Skip(1).Select(ModelPathUtils.ConvertUserVisiblePathToModelPath).ToList();
            IList<string> additionalFiles = new List<string>();
            // additionalFiles is passed by ref, so the call may fill or replace the list; whatever
            // it holds afterwards goes into the graph on the next line.
            TransmissionGraph graph = eTransmit.CreateTransmissionGraph(models, new TransmissionCallbackHandler(), revitApp, ref additionalFiles);
            graph.addAdditionalFiles(additionalFiles.ToList());
            Console.WriteLine(graph.Count + " files, " + graph.GetTotalIncludedFileSize() + " bytes");

            var linkTypes = new List<ExternalFileReferenceType>
            {
                ExternalFileReferenceType.RevitLink,
                ExternalFileReferenceType.CADLink,
                ExternalFileReferenceType.Decal,
                ExternalFileReferenceType.KeynoteTable,
                ExternalFileReferenceType.DWFMarkup
            };
            bool transmitted = transmitter.TransmitFiles(graph, new TransmissionOptions(args[0], linkTypes), new TransmissionCallbackHandler());
            foreach (AReferencedFile file in graph)
            {
                Console.WriteLine(file.GetLongName() + " " + file.GetTransmissionStatus() + " " + file.TransmissionFailureType);
            }
            Console.WriteLine(graph.GetAllErrors());
            // Exit code 0 only when TransmitFiles returns true; the per-file status and errors are
            // printed either way.
            return transmitted ? 0 : 1;
        }
    }
}
