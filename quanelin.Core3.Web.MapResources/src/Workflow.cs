/*
 * Models configurable workflows: a Workflow has a name, a title, a map with an initial extent and
 * a dictionary of layer arrays, and a tool collection whose Add methods refuse duplicate names.
 * Each tool stores its options in a Settings dictionary, and typed properties such as
 * GpProcessName, DefQuery and Layers read and write fixed keys in it. WorkflowTreenode adds a
 * group or toggle type to the named tree node of its base.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace quanelin.Core3.Web.MapResources
{
	public class GpWorkflowTool : IWorkflowTool
	{

		#region public properties
		public string ToolType { get; set; }

		public string Title { get; set; }

		public string Name { get; set;}

        /// <summary>
        /// Created empty by the constructor; subclasses and Clone may replace the whole dictionary.
        /// </summary>
        public Dictionary<string, object> Settings { get; protected set; }
		#endregion public properties


		public string GpProcessName
		{
			get
			{
				// Reading before any value is set throws KeyNotFoundException from the dictionary;
				// a stored value that is not a string reads as null.
				return Settings["GpProcessName"] as string;
			}
			set
			{
				Settings["GpProcessName"] = value;
			}
		}

		public GpWorkflowTool()
		{
			Settings = new Dictionary<string, object>();
		}

		/// <summary>
		/// Copies the key set into a new dictionary, but the values themselves are shared with the
		/// original, and the result is always a plain GpWorkflowTool.
		/// </summary>
		public virtual object Clone()
		{
			Dictionary<string, object> settingsCopy = new Dictionary<string, object>();

			foreach (string key in Settings.Keys)
			{
				settingsCopy.Add(key, Settings[key]);
			}
			return new GpWorkflowTool() { Name = Name, Settings = settingsCopy, Title = Title, ToolType = ToolType };
		}
	}

	public class WorkflowCollection : IEnumerable<Workflow>
	{
		#region private fields
		private List<Workflow> workflows;
		#endregion private fields

		#region public properties

		/// <summary>
		/// Lookup by name returns null when no workflow matches, while the int indexer throws for
		/// an index out of range.
		/// </summary>
		public Workflow this[string workflowname]
		{
			get
			{
				return Find(workflowname);
			}
		}

		public Workflow this[int index]
		{
			get
			{
				return workflows[index];
			}
		}
		#endregion public properties

		public WorkflowCollection()
		{
			workflows = new List<Workflow>();
		}

		/// <summary>
		/// Linear, case-sensitive scan returning the first workflow with an equal name.
		/// </summary>
		private Workflow Find(string workflowname)
		{
			foreach (Workflow workflow in workflows)
			{
				if (workflow.Name == workflowname)
				{
					return workflow;
				}

			}
			return null;
		}
		public bool Contains(string workflowname)
		{
			return Find(workflowname) != null;
		}

		/// <summary>
		/// Throws ArgumentException when the name is already present.
		/// </summary>
		public void Add(Workflow workflow)
		{
			if (Contains(workflow.Name))
			{
				throw new ArgumentException("A workflow with the same name already exists", "workflow");
			}
			workflows.Add(workflow);
		}


		/// <summary>
		/// All names are checked before anything is added, so one clash leaves the collection
		/// unchanged; names are checked only against existing workflows, not against each other
		/// within the batch.
		/// </summary>
		public void AddRange(IEnumerable<Workflow> workflow)
		{
			foreach (Workflow item in workflow)
			{
				if (Contains(item.Name))
				{
					throw new ArgumentException("A workflow with the same name already exists", "workflow");
				}
			}
			workflows.AddRange(workflow);
		}

        #region IEnumerable Members

        public IEnumerator<Workflow> GetEnumerator()
        {
            return workflows.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        #endregion
	}

	public class PrintWorkflowTool : SimpleWorkflowTool
	{
		public string DefQuery
		{
			get
			{
				return Settings["DefQuery"] as string;
			}
			set
			{
				Settings["DefQuery"] = value;
			}
		}
	}

	public class WorkflowTreenode : Treenode<WorkflowTreenode>
	{
		public enum WorkflowTreenodeType { group, toggle }


		string type;

		public string Type
		{
			get { return type; }
		}

		public WorkflowTreenode(string name, WorkflowTreenodeType type, string title = null)
			: base(name, title)
		{
			// Stores the enum member's name, so WorkflowTreenodeType.toggle becomes the text
			// toggle.
			this.type = Enum.GetName(typeof(WorkflowTreenodeType), type);
		}
	}

	public class WorkflowToolCollection : IEnumerable<IWorkflowTool>
	{
		private List<IWorkflowTool> tools;

		public IWorkflowTool this[string toolname]
		{
			get
			{
				return Find(toolname);
			}
		}

		public IWorkflowTool this[int index]
		{
			get
			{
				return tools[index];
			}
		}

		public WorkflowToolCollection()
		{
			tools = new List<IWorkflowTool>();
		}

		private IWorkflowTool Find(string toolname)
		{
			foreach (IWorkflowTool tool in tools)
			{
				if (tool.Name == toolname)
				{
					return tool;
				}

			}
			return null;
		}
		public bool Contains(string toolname)
		{
			foreach (var tool in tools)
			{
				if (tool.Name == toolname)
				{
					return true;
				}
			}
			return false;
		}

		public void Add(IWorkflowTool tool)
		{
			if (Contains(tool.Name))
			{
				throw new ArgumentException("A tool with the same name already exists", "tool");
			}
			tools.Add(tool);
		}


		/// <summary>
		/// The parameter shadows the field, hence this.tools; as in WorkflowCollection, the batch
		/// is checked against existing tools before any is added.
		/// </summary>
		public void AddRange(IEnumerable<IWorkflowTool> tools)
		{
			foreach (IWorkflowTool tool in tools)
			{
				if (Contains(tool.Name))
				{
					throw new ArgumentException("A tool with the same name already exists", "tool");
				}
			}
			this.tools.AddRange(tools);
		}

		#region IEnumerable Members

		public IEnumerator<IWorkflowTool> GetEnumerator()
		{
			return tools.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}


		#endregion
	}

	public class SimpleWorkflowTool : IWorkflowTool
    {
        #region public properties
        public string ToolType { get; set; }

		public string Title { get; set; }

		public string Name { get; set; }

        public Dictionary<string, object> Settings { get; protected set; }

        /// <summary>
        /// Reading this before it is set throws KeyNotFoundException from the Settings dictionary.
        /// </summary>
        public Dictionary<string, ILayerInfo[]> Layers
        {
            get 
            {
                return Settings["Layers"] as Dictionary<string, ILayerInfo[]>;
            }
            set
            {
                Settings["Layers"] = value;
            }
        }

        #endregion public properties

        public SimpleWorkflowTool()
        {
            Settings = new Dictionary<string, object>();
        }

        public virtual object Clone()
        {
            // Values are not copied, so original and clone share objects such as the Layers
            // dictionary.
            Dictionary<string, object> settingsCopy = new Dictionary<string, object>();

            foreach (string key in Settings.Keys)
            {
                settingsCopy.Add(key, Settings[key]);
            }
            // The clone is of the tool's own type, e.g. a PrintWorkflowTool, and gets the copy of
            // Settings, which holds Layers when it was set.
            SimpleWorkflowTool clone = (SimpleWorkflowTool)MemberwiseClone();
            clone.Settings = settingsCopy;
            return clone;
        }

        
	}

	public class WorkflowMap
	{
		public MapBounds Initextent { get; set; }
		public Dictionary<string, ILayerInfo[]> Layers { get; set; }

		public WorkflowMap()
		{

		}
	}

	public class Workflow
	{
		#region public properties

		public string Name { get; set; }
		public string Title { get; set; }
		public WorkflowMap Map { get; set; }
		public WorkflowToolCollection Tools { get; set; }

		#endregion public properties


		public Workflow(string name, string title = null)
		{
			Name = name;
			// A null or empty title falls back to the name, unlike Treenode, which replaces only a
			// null title.
			Title = !string.IsNullOrEmpty(title) ? title : name;
			Tools = new WorkflowToolCollection();
		}

	}
}
