/*
 * Forwards requests to adopt default attribute values for a layer's editing templates to whatever
 * handler subscribes to Event_AdoptLayerTemplateAttributesDoAsync; the class itself changes no
 * templates. Both adopt methods raise the event on the QueuedTask thread, only when noticeEvent is
 * true and a handler is attached, and report errors through m_Messages.PushAsyncEx instead of
 * throwing.
 */
using ArcGIS.Desktop.Editing.Templates;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace quaneLin.ProApp_Common
{
    public class Helper_LyrTemplate
    {
        private Messages m_Messages { get; set; }

        private readonly string m_ModuleName = "Helper_LyrTemplate";

        public Helper_LyrTemplate(Messages messages)
        {
            this.m_Messages = messages;
        }

        /// <summary>
        /// Handler signature: the calling module's name, the layer, one of its editing templates
        /// and a caller-supplied value passed through unchanged.
        /// </summary>
        public delegate Task EventHandler_AdoptLayerTemplateAttributesDoAsync(string callingModule, Layer layerTemplate, EditingTemplate editingTemplate, object attrVal);
        public event EventHandler_AdoptLayerTemplateAttributesDoAsync Event_AdoptLayerTemplateAttributesDoAsync;

        /// <summary>
        /// Raises the event once for the single editing template given; with noticeEvent false or
        /// no subscriber it does nothing.
        /// </summary>
        public async Task AdoptLayerTemplateAttributesAsync(string callingModule, Boolean noticeEvent, Layer layerTemplate, EditingTemplate editingTemplate, object attrVal)
        {
            try
            {

                await QueuedTask.Run(async () =>
                {
                    if ((noticeEvent) && (Event_AdoptLayerTemplateAttributesDoAsync != null))
                    {
                        // Here Pro-Module specific action for adopting layers standard values gets initiated by e.g. model-less dialogs 
                        await Event_AdoptLayerTemplateAttributesDoAsync.Invoke(callingModule, layerTemplate, editingTemplate, attrVal);
                    }

                    return;
                });
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "AdoptLayerTemplateAttributesAsync");
                return;
            }
        }

        /// <summary>
        /// True only when the list contains the layer name exactly, case-sensitively; a null list
        /// gives false. Example: a list holding "Roads" checked against "roads" gives false.
        /// </summary>
        public async Task<Boolean> IsLayerTemplateAsync(List<string> listTemplatesNames, string layerName)
        {
            try
            {
                return listTemplatesNames?.Contains(layerName) == true;
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "IsLayerTemplateAsync");
                return false;
            }
        }

        /// <summary>
        /// Raises the event once per editing template of the layer, and only when the layer's name
        /// is in listTemplatesNames; a null layer, an unlisted name or a layer without templates
        /// raises nothing. GetTemplates is read on the QueuedTask thread.
        /// </summary>
        public async Task AdoptLayerTemplatesAttributesAsync(string callingModule, Boolean noticeEvent, List<string> listTemplatesNames, Layer layerTemplate, object attrVal)
        {
            try
            {
                if (layerTemplate == null) 
                    return;

                Boolean preCheck = true;
                if (preCheck)
                    preCheck = await IsLayerTemplateAsync(listTemplatesNames, layerTemplate.Name);

                if (preCheck)
                {
                    await QueuedTask.Run(async () =>
                    {
                        foreach (EditingTemplate editingTemplate in layerTemplate.GetTemplates())
                        {
                            if ((noticeEvent) && (Event_AdoptLayerTemplateAttributesDoAsync != null))
                            {
                                // Here Pro-Module specific action for adopting layers standard values gets initiated by e.g. model-less dialogs 
                                await Event_AdoptLayerTemplateAttributesDoAsync.Invoke(callingModule, layerTemplate, editingTemplate, attrVal);
                            }
                        }

                        return;
                    });
                }
            }
            catch (Exception ex)
            {
                await m_Messages.PushAsyncEx(ex, m_ModuleName, "AdoptLayerTemplatesAttributesAsync");
                return;
            }
        }
    }
}
