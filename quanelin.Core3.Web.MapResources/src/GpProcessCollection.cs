using System;
using System.Collections.Generic;
using System.Linq;

namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// Collection which can store GpProcesses.
    /// </summary>
    public class GpProcessCollection : IEnumerable<GpProcess>
    {
        private List<GpProcess> processes;

        public GpProcess this[string name]
        {
            get
            {
                return this.Find(name);
            }
        }

        public GpProcess this[int index]
        {
            get
            {
                return processes[index];
            }
        }

        /// <summary>
        /// Intializes a new instance of GpProcessCollection.
        /// </summary>
        public GpProcessCollection()
        {
            this.processes = new List<GpProcess>();
        }

        /// <summary>
        /// Names are compared exactly; the first match is returned, or null if none.
        /// </summary>
        GpProcess Find(string name)
        {
            foreach (GpProcess process in this.processes)
            {
                if (process.Name == name)
                    return process;
            }
            return null;
        }

        /// <summary>
        /// Does the collection contain a GpProcess with the specified name.
        /// </summary>
        /// <param name="name">The name of the GpProcess to look for.</param>
        /// <returns>True/False</returns>
        public bool Contains(string name)
        {
            return this.Find(name) != null;
        }

        /// <summary>
        /// Add a GpProcess to this collection.
        /// </summary>
        /// <param name="process">The GpProcess to add.</param>
        public void Add(GpProcess process)
        {
            // Names must be unique within the collection.
            if (Contains(process.Name))
            {
                throw new ArgumentException(
                    "A GpProcess with the same name already exists", "process");
            }

            processes.Add(process);
        }

        /// <summary>
        /// Add multiple GpProcesses to this collection.
        /// </summary>
        /// <param name="processes">The GpProcesses to add.</param>
        public void AddRange(IEnumerable<GpProcess> processes)
        {
            // All names are checked before anything is added, so a clash leaves the collection
            // unchanged. Duplicates inside the given sequence itself are not checked.
            foreach (var p in processes)
            {
                if (this.Contains(p.Name))
                {
                    throw new ArgumentException(
                        "A GpProcess with the same name already exists", "processes");
                }
            }

            this.processes.AddRange(processes);
        }

        public IEnumerator<GpProcess> GetEnumerator()
        {
            return processes.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
