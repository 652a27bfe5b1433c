using MireVia.Shared.Src;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MireVia.PluginGrasshopper.Components.Data
{
	/// <summary>
	/// Output count is kept equal to input count: output 0 carries the grafted base, and output i
	/// carries the copies of input i.
	/// </summary>
	public class GraftAndDuplicateDataTree : DiversComponent, IGH_VariableParameterComponent
	{
		public GraftAndDuplicateDataTree()
			: base(
				"Graft and Duplicate Data Tree",
				"GraftDup",
				"Grafts a base data tree and duplicates the full contents of additional data trees " +
				"into each newly grafted branch. This ensures every single item in the base tree is" +
				" paired with a complete, independent copy of the target data.",
				"Data")
		{
		}

		public override Guid ComponentGuid
		{
			get { return new Guid("f6e8b4c2-9d3a-4a1f-b5c6-7d8e9f0a1b2c"); }
		}

		protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
		{
			pManager.AddGenericParameter("Base Tree", "B", "The base data tree to be grafted. Its structure determines the duplication.", GH_ParamAccess.tree);
			// Additional data trees are added dynamically (like the Merge component)
			pManager.AddGenericParameter("Data 1", "D1", "Data tree whose contents will be duplicated into the grafted paths.", GH_ParamAccess.tree);
			pManager[1].Optional = true;
		}

		protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
		{
			pManager.AddGenericParameter("Grafted Base", "GB", "The grafted base tree.", GH_ParamAccess.tree);
			pManager.AddGenericParameter("Duplicated Data 1", "DD1", "The duplicated data tree matching the grafted structure.", GH_ParamAccess.tree);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			// 1. Base tree (mandatory)
			if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> baseTree)) return;

			// Input 0 is the base, so every input after it is one data tree; this is 0 when only
			// the base is wired.
			int dataCount = Params.Input.Count - 1;

			var outBase = new GH_Structure<IGH_Goo>();
			var outDups = new GH_Structure<IGH_Goo>[dataCount];
			var dataTrees = new GH_Structure<IGH_Goo>[dataCount];

			for (int i = 0; i < dataCount; i++)
			{
				outDups[i] = new GH_Structure<IGH_Goo>();
				if (!DA.GetDataTree(i + 1, out dataTrees[i]))
					dataTrees[i] = null; // null when not provided
			}

			// Each base item becomes its own branch, so a branch {0} holding 3 items yields {0;0},
			// {0;1} and {0;2}.
			foreach (GH_Path path in baseTree.Paths)
			{
				var baseItems = baseTree.get_Branch(path) as List<IGH_Goo>;

				// For each data input, get the matching branch (by path).
				var dataBranches = new List<IGH_Goo>[dataCount];
				for (int d = 0; d < dataCount; d++)
				{
					if (dataTrees[d] != null)
					{
						// A pass-through data tree with exactly one branch gets broadcast to every base path.
						if (dataTrees[d].PathCount == 1)
						{
							// With a single branch, the path does not have to match. That one
							// branch is repeated under every base path, whatever its own path is.
							dataBranches[d] = (List<IGH_Goo>)dataTrees[d].get_Branch(dataTrees[d].Paths[0]);
						}
						else if (dataTrees[d].PathExists(path))
						{
							// Exact same path
							dataBranches[d] = (List<IGH_Goo>)dataTrees[d].get_Branch(path);
						}
						else
						{
							// Path doesn't exist in data tree (e.g., base has {0;1}, data only has {0})? 
							// Just use empty list so it doesn't crash
							dataBranches[d] = new List<IGH_Goo>();
						}
					}
					else
					{
						dataBranches[d] = new List<IGH_Goo>();
					}
				}
 
				// Every data output receives the same number of grafted paths as the base output,
				// so downstream components can line them up by path.
				if (baseItems.Count > 0)
				{
					for (int i = 0; i < baseItems.Count; i++)
					{
						// The item index is appended to the source path, so results from different
						// source branches stay apart.
						GH_Path graftedPath = path.AppendElement(i);

						// Graft the single base item
						outBase.Append(baseItems[i], graftedPath);

						// Add all data items to the grafted path for each data tree
						for (int d = 0; d < dataCount; d++)
						{
							// The path is created before appending, so a data tree with no
							// matching items still shows an empty branch at this path and keeps
							// the paths aligned.
							outDups[d].EnsurePath(graftedPath);
							// The same item references are appended under every grafted path. Base
							// branches with 3 items and a data branch with 4 items give 12 entries
							// in that output.
							foreach (var dataItem in dataBranches[d])
							{
								outDups[d].Append(dataItem, graftedPath);
							}
						}
					}
				}
				else
				{
					// Empty branches stay empty: preserve the empty path in every output.
					GH_Path graftedPath = path.AppendElement(0);
					// An empty base branch still gets one grafted path ending in 0, so the path
					// count stays consistent with the input structure.
					outBase.EnsurePath(graftedPath);
					for (int d = 0; d < dataCount; d++)
						outDups[d].EnsurePath(graftedPath);
				}
			}

			DA.SetDataTree(0, outBase);
			for (int i = 0; i < dataCount; i++)
			{
				DA.SetDataTree(i + 1, outDups[i]);
			}
		}

		public bool CanInsertParameter(GH_ParameterSide side, int index)
		{
			// Index 0 is the base tree and is never added to or removed; only the data inputs
			// after it change.
			return side == GH_ParameterSide.Input && index > 0;
		}

		public bool CanRemoveParameter(GH_ParameterSide side, int index)
		{
			return side == GH_ParameterSide.Input && index > 0;
		}

		public IGH_Param CreateParameter(GH_ParameterSide side, int index)
		{
			var param = new Param_GenericObject();
			param.Name = "Data";
			param.NickName = "D";
			param.Description = "Additional data tree to match to the base structure.";
			param.Access = GH_ParamAccess.tree;
			param.Optional = true;
			return param;
		}

		public bool DestroyParameter(GH_ParameterSide side, int index)
		{
			return true;
		}

		public void VariableParameterMaintenance()
		{
			// Maintain output count matching input count: 1 (Base) + (N-1) Data Inputs
			int totalInputs = Params.Input.Count;
			
			// This runs after inputs are added or removed. Outputs are added or dropped at the end
			// until both sides have the same count.
			while (Params.Output.Count < totalInputs)
			{
				var param = new Param_GenericObject();
				param.Access = GH_ParamAccess.tree;
				Params.RegisterOutputParam(param, Params.Output.Count);
			}
			
			while (Params.Output.Count > totalInputs)
			{
				Params.UnregisterOutputParameter(Params.Output[Params.Output.Count - 1]);
			}

			// Update naming for dup params
			for (int i = 1; i < Params.Input.Count; i++)
			{
				// Data inputs and outputs are renumbered from 1 after each change, so their names
				// follow their position.
				Params.Input[i].Name = "Data " + i;
				Params.Input[i].NickName = "D" + i;
				Params.Input[i].Description = "Data tree whose contents will be duplicated into the grafted paths.";
				Params.Input[i].Optional = true;

				Params.Output[i].Name = "Duplicated Data " + i;
				Params.Output[i].NickName = "DD" + i;
				Params.Output[i].Description = "The duplicated data tree matching the grafted structure.";
			}
		}
	}
}
