/*
 * Rejects the autoresponders template item for any template type other than Domain by throwing a
 * SilentException; every other combination goes on to the inherited item-name check.
 */
using System;
using psa100dumpagent.Checkers;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa101dumpagent.Checkers
{
	public class TemplateChecker : psa100dumpagent.Checkers.TemplateChecker
	{
		public override void CheckItemName(TemplateType type, TemplateItemName name)
		{
			if (type != TemplateType.Domain)
			{
				if (name == TemplateItemName.autoresponders)
				{
					throw new SilentException(String.Format("Template item '{0}' is not allowed to backup for non-domain template", name));
				}
			}

			base.CheckItemName(type, name);
		}
	}
}
