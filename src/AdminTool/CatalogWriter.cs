/*
 * Writes the shell's catalog tree to an XML file at a fixed path. WriteXML opens the writer, emits
 * a Catalog root and walks only the top-level nodes whose text matches one given name.
 * RecurseCatalog sends each node by type: ProcessFolder opens a Folder element and recurses into
 * its sub-nodes, while ProcessTask writes a self-contained Task element. All three share the one
 * writer field, so the helpers must only run inside WriteXML, after it creates the writer and
 * before its finally block closes it.
 */
using System;
using System.Xml;
using System.IO;
using Sage.UI.AppShell;
using Sage.Diagnostics;

namespace Sage.ApplicationServices.UI.Desktop.Internal
{
    /// <summary>
    /// Class to write an Xml file to disk that represents the
    /// current taskbar catalog.
    /// </summary>
    class CatalogWriter
    {
        private IAppShell _appShell = null;
        /// <summary>
        /// Set only by WriteXML; the helper methods write through it and assume it is open.
        /// </summary>
        private XmlTextWriter _writter = null;

        public CatalogWriter(IAppShell appshell)
        {
            //Validate the appshell argument.
            ArgumentValidator.ValidateNonNullReference(appshell, "appshell", this.GetType().Name);

            this._appShell = appshell;
        }

        /// <summary>
        /// Public method that is responsible for creating the output file
        /// and writing the catalog to it.
        /// </summary>
        public void WriteXML()
        {
            // File.CreateText overwrites any file already at this path.
            this._writter = new XmlTextWriter(File.CreateText(@"c:\DesktopTaskInformation.xml"));

            try
            {
                // Passing true marks the XML declaration as standalone.
                this._writter.WriteStartDocument(true);
                this._writter.WriteStartElement("Catalog");

                //Only the catalog under the product's root node is written.
                foreach (ICatalogNode rootNode in this._appShell.Catalog.CatalogNodes)
                {
                    // Exact ordinal text match; if no root node matches, the file holds an empty
                    // Catalog element.
                    if (rootNode.Text == "Sage Timberline Office")
                    {
                        RecurseCatalog(rootNode);
                    }
                }

                this._writter.WriteEndElement();

                this._writter.WriteEndDocument();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on success and on failure, so partial output is flushed and the file handle
                // released.
                this._writter.Flush();
                this._writter.Close();
            }
        }

        private void RecurseCatalog(ICatalogNode node)
        {
            // A node that is neither a folder nor a task writes nothing, and neither do its
            // children.
            if (node is ICatalogFolder)
            {
                ProcessFolder((ICatalogFolder)node);
            }
            else if (node is ICatalogTask)
            {
                ProcessTask((ICatalogTask)node);
            }
        }

        private void ProcessTask(ICatalogTask task)
        {
            this._writter.WriteStartElement("Task");
            this._writter.WriteAttributeString("name", task.Text);
            this._writter.WriteAttributeString("id", task.Task.ID);
            this._writter.WriteEndElement(); // Task
            this._writter.Flush();
        }

        private void ProcessFolder(ICatalogFolder folder)
        {
            this._writter.WriteStartElement("Folder");
            this._writter.WriteAttributeString("name", folder.Text);
            // Children are written before the end tag, so nesting in the file mirrors the folder
            // tree: a folder holding two tasks becomes a Folder element containing two Task
            // elements.
            foreach (ICatalogNode subNode in folder.SubNodes)
            {
                RecurseCatalog(subNode);
            }

            this._writter.WriteEndElement(); // Folder
        }
    }
}
