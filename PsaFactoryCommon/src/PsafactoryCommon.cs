/*
 * Implements the Psafactory base by forwarding to the legacy static psa API and its singleton
 * instance. One shared PSADatabase serves as the default db, while newMySqlDatabase builds
 * separate connections. The SpamAssassin check is computed once per factory and cached.
 */
#region Using directives

using System;

using PsaFactory;
using psaobsolete = PsaObsolete.PSA;
using psaschdev = psa.scheduler.device;

#endregion

namespace PsaFactoryCommon
{
    public class PsafactoryCommon : Psafactory
    {
        public PsafactoryCommon()
        {
            // Constructed with the default constructor, so the underlying connection opens lazily
            // on first use.
            m_db = new PSADatabase();
        }

        public override IPSADatabase  db
        {
            get {return m_db;}
        }

        public override IPSADatabase newMySqlDatabase(string mysqlHost, string mysqlLogin, string mysqlPassword, int mysqlPort)
        {
            // Each call returns a new, independent instance that the caller owns and should
            // dispose through IDisposable.
            return new PSADatabase(mysqlHost, mysqlLogin, mysqlPassword, mysqlPort);
        }

        public override string execCreationUtil(string cuName, string args)
        {
 	        return psaobsolete.psa.execCreationUtil(cuName, args);
        }

        public override string getConfig(string paramName)
        {
            return (psaobsolete.psa.getInstance())[paramName];
        }

        public override string setConfig(string paramName, string value)
        {
            (psaobsolete.psa.getInstance())[paramName] = value;

            // Echoes the argument back rather than re-reading the stored setting.
            return value;
        }

        public override int get_ConfigDWORD(string paramName)
        {
            return psaobsolete.psa.getInstance().get_ConfigDWORD(paramName);
        }

        public override void set_ConfigDWORD(string paramName, int value)
        {
            psaobsolete.psa.getInstance().set_ConfigDWORD(paramName, value);
        }

        public override void encrypt(ref byte[] array)
        {
            // The array is handed over as is; the ref parameter itself is never reassigned here.
            psaobsolete.psa.encrypt(array);
        }

        public override void decrypt(ref byte[] array)
        {
            psaobsolete.psa.decrypt(array);
        }

        public override string BuildVersion
        {
            get { return psaobsolete.psa.buildDate; }
        }

        public override bool isVps
        {
            get { return psaobsolete.psa.isVPS; }
        }

        public override string ComponentVersionInfo(string compName)
        {
            return psaobsolete.psa.ComponentInfo(compName, 1);
        }

        public override string dumpUserCronSettings(string userName)
        {
            psaschdev.PSAScheduler sch = psaschdev.PSAScheduler.Load(userName);

            // Loads the scheduler data for the given user and returns it serialized as XML.
            return sch.OuterXml;
        }

        public override bool IsSpamAssassinInstalled
        {
            get
            {
                // Computed on first read only; a negative result, including one caused by an
                // exception, is cached the same way.
                if (!m_isSpamassassinInstalled.HasValue)
                {
                    m_isSpamassassinInstalled = this.isComponentInstalled("spamassassin");
                }

                return m_isSpamassassinInstalled.Value;
            }
        }

        private bool isComponentInstalled(string componentName)
        {
            try
            {
                // A component counts as installed when its version info is a non-empty string; any
                // exception from the lookup means not installed.
                return !String.IsNullOrEmpty(this.ComponentVersionInfo(componentName));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private PSADatabase m_db;
        /// <summary>
        /// Nullable so that "not checked yet" (null) is kept apart from a cached false.
        /// </summary>
        private bool? m_isSpamassassinInstalled;
    }
}
