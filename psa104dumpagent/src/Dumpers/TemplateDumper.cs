/*
 * Uses the psa101 TemplateChecker. For SbdOnDomain and SbdOnSite templates, it also turns the
 * phpSettingsId item into a PhpSettings object on the template. This happens after the base has
 * filled references from the item map, and the converted id is then removed from that map.
 */
using System.Collections.Generic;
using psa100dumpagent.Checkers;
using psa9dumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa104dumpagent.Dumpers
{
    public class TemplateDumper : psa101dumpagent.Dumpers.TemplateDumper
    {
        public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        protected override TemplateChecker createTemplateChecker()
        {
            return new psa101dumpagent.Checkers.TemplateChecker();
        }

        protected override void fillObjectsByReferencesFromTemplate(Template template, Dictionary<string, string> templateItemsData)
        {
            base.fillObjectsByReferencesFromTemplate(template, templateItemsData);

            if ((template.type == TemplateType.SbdOnDomain) || (template.type == TemplateType.SbdOnSite))
            {   /* Dump scripting items */
                if (templateItemsData.ContainsKey(PhpSettingsDumper.PHP_SETTING_ID))
                {
                    PhpSettingsDumper phpSettingsDumper = new PhpSettingsDumper(DumpAgent);
                    template.phpSettings = phpSettingsDumper.DumpSettings(templateItemsData[PhpSettingsDumper.PHP_SETTING_ID]);
                    // templateItemsData belongs to the caller, so removing the converted id means
                    // it no longer appears among the remaining raw items.
                    templateItemsData.Remove(PhpSettingsDumper.PHP_SETTING_ID);
                }
            }
        }
    }
}
