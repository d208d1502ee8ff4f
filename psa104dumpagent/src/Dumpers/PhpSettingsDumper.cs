/*
 * Reads one stored PHP settings set by id, made of its note text and its name/value parameters,
 * and returns it as PhpSettings, or null when there is nothing to keep. Domain, site and template
 * dumpers find the id under PHP_SETTING_ID in their parameter maps and pass it here.
 */
using System;
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa104dumpagent.Dumpers
{
    public class PhpSettingsDumper : psa9dumpagent.Dumpers.Dumper
    {
        public const String PHP_SETTING_ID = "phpSettingsId";

        public PhpSettingsDumper(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        {
        }

        public PhpSettings DumpSettings(String settinsId)
        {
            // A null id converts to 0. Non-numeric text throws FormatException and a negative
            // value throws OverflowException, both to the caller.
            return DumpSettings(Convert.ToUInt64(settinsId));
        }

        public PhpSettings DumpSettings(ulong settinsId)
        {
            // In ForConflicts mode nothing is read and null is returned.
            if (DumpEnv.Params.ForConflicts)
                return null;

            PhpSettings phpSettings = new PhpSettings();

            using (PSASQLRecordSet rs = DumpEnv.db.query("SELECT `text` FROM Notes INNER JOIN PhpSettings ON " +
                    "Notes.id = PhpSettings.noteId WHERE PhpSettings.id = ?", settinsId))
            {
                if (rs.next())
                    phpSettings.noticeText = rs["text"];
            }

            phpSettings.settings = new List<NameValueElement>();
            using (PSASQLRecordSet rs = DumpEnv.db.query("SELECT `name`, `value` FROM PhpSettingsParameters WHERE id = ?", settinsId))
            {
                while (rs.next())
                    phpSettings.settings.Add(new NameValueElement(rs["name"], rs["value"]));
            }

            // A set with neither note text nor parameters yields null, so callers never store an
            // empty PhpSettings.
            if (String.IsNullOrEmpty(phpSettings.noticeText) && phpSettings.settings.Count <= 0)
                return null;

            return phpSettings;
        }
    }
}
