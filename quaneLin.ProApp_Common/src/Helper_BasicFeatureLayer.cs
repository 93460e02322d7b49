/*
 * Wraps a layer whose exact runtime type is FeatureLayer, AnnotationLayer or DimensionLayer, and
 * forwards table and definition-query calls to it. A rejected or null layer is reported through
 * Messages during construction and leaves the wrapped layer null.
 */
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.Data;
using System;

namespace quaneLin.ProApp_Common
{
	public class Helper_BasicFeatureLayer
	{
		private BasicFeatureLayer m_BasicFeatureLayer;

		Messages m_Messages { get; set; }

		readonly string m_ModuleName = "Helper_BasicFeatureLayer";

		public Helper_BasicFeatureLayer(Messages messages, Layer layer)
		{
			try
			{
				m_Messages = messages;
				if (layer == null) throw new Exception("Layer is not acquired!");
				// Exact type equality is used, so subclasses of these layer types are rejected.
				if ((layer.GetType() == typeof(FeatureLayer)) ||
						(layer.GetType() == typeof(AnnotationLayer)) ||
						(layer.GetType() == typeof(DimensionLayer)))
				{
					m_BasicFeatureLayer = (BasicFeatureLayer)layer;
				}
				else
				{
					throw new Exception($"Layer <{layer.Name}> with type <{layer.GetType()}> is not supported!");
				}
			}
			catch (Exception ex) { m_Messages.PushEx(ex, m_ModuleName, "Helper_BasicFeatureLayer"); }
		}

		/// <summary>
		/// The null-conditional call makes this return null for a rejected layer, which
		/// General.GetTableInfoAsync reports as a missing table.
		/// </summary>
		public Table GetTable { get => m_BasicFeatureLayer?.GetTable(); }
		public string DefinitionQuery { get => m_BasicFeatureLayer.DefinitionQuery; }
		public void RemoveAllDefinitionFilters()
		{
			m_BasicFeatureLayer.RemoveAllDefinitionQueries();
		}
		public void SetDefinitionQuery(string definitionQuery)
		{
			m_BasicFeatureLayer.SetDefinitionQuery(definitionQuery);
		}
	}
}
