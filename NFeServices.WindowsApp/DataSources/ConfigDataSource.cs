/*
 * Keeps the application's settings as one shared static list of key/value items, seeded with
 * defaults for the server address and port, startup, process protection, and which log categories
 * are recorded and in what text colour. Optionally, loaded values are laid over those defaults. A
 * snapshot of every value is taken at the end of each Initialize, and isPropertyChanged compares
 * current values against it. Initialize must run before the other methods, since they all read the
 * list it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
namespace NFeServices.WindowsApp.DataSources
{
    class ConfigDataSource
    {
        /// <summary>
        /// Null until Initialize runs; each Initialize replaces it with a fresh list, discarding
        /// earlier edits.
        /// </summary>
        static ConfigurationData _config;
        /// <summary>
        /// Snapshot of values keyed by ConfigurationKey, taken by updateOriginalValues and read
        /// only by isPropertyChanged.
        /// </summary>
        static Dictionary<string, string> _Originalconfig;

        public static ConfigurationData Properties
        {
            get
            {
                return _config;
            }
        }

        public static void Initialize()
        {
            _config = new ConfigurationData();
            _config.Add(new ConfigurationItem("AutoDetectIP", "true", "", "bool", "Auto-detectar endereço IP"));
            // The default server address is detected when Initialize runs, so it can differ from
            // one start to the next.
            _config.Add(new ConfigurationItem("EnderecoServidor", Utils.detectIPAddress(), "", "string", "Endereço (IP) do servidor"));
            // The pattern accepts digits only, so "11001" passes, while "-1" or an empty string
            // does not.
            _config.Add(new ConfigurationItem("PortaServidor", "11001", @"^\d+$", "int", "Porta"));

            _config.Add(new ConfigurationItem("IniciarComWindows", "true", "", "bool", "Iniciar o Serviço com o Windows"));
            _config.Add(new ConfigurationItem("HabilitarProtecaoProcesso", "true", "", "bool", "Habilitar proteção do processo"));
            _config.Add(new ConfigurationItem("ModoProtecao", "silencioso", "", "string", "modo de proteção"));
            _config.Add(new ConfigurationItem("AutomaticLoadCertificates", "true", "", "bool", "Inicializar certificados digitais automaticamente"));

            //Logs

            _config.Add(new ConfigurationItem("Criticalm", "true", "", "bool", "Registrar mensagens críticas"));
            _config.Add(new ConfigurationItem("Warningm", "true", "", "bool", "Registrar alertas"));
            _config.Add(new ConfigurationItem("Informationm", "true", "", "bool", "Registrar Mensagens do sistema"));
            _config.Add(new ConfigurationItem("InternalEventm", "false", "", "bool", "Registrar eventos internos"));
            _config.Add(new ConfigurationItem("InternalExceptionm", "false", "", "bool", "Registrar erros internos"));
            _config.Add(new ConfigurationItem("DebugDatam", "false", "", "bool", "Registrar dados de depuração"));
            _config.Add(new ConfigurationItem("RawDatac", "false", "", "bool", "Registrar eventos primitivos (RawData)"));

            _config.Add(new ConfigurationItem("Criticalmc", "Red", "", "color", "Cor do texto de Mensagens críticas"));
            _config.Add(new ConfigurationItem("Warningmc", "Orange", "", "color", "Cor do texto de Mensagens alertas"));
            _config.Add(new ConfigurationItem("Informationmc", "Black", "", "color", "Cor do texto de Mensagens mensagens"));
            _config.Add(new ConfigurationItem("InternalEventmc", "Gray", "", "color", "Cor do texto de eventos internos"));
            _config.Add(new ConfigurationItem("InternalExceptionmc", "Red", "", "color", "Cor do texto de erros internos"));
            _config.Add(new ConfigurationItem("DebugDatamc", "Gray", "", "color", "Cor do texto de dados de depuração"));
            _config.Add(new ConfigurationItem("RawDatacc", "LightGray", "", "color", "Cor do texto de eventos primitivos (RawData)"));

            _config.Add(new ConfigurationItem("RegistrarSomenteQuandoAberto", "true", "", "bool", "Registrar eventos somente quando o console estiver aberto"));
            _config.Add(new ConfigurationItem("AplicarAutomaticamente3", "true", "", "bool", "Aplicar atualizações automaticamente", true));
            // Snapshot the defaults so that none of them counts as changed yet.
            updateOriginalValues();



        }
        /// <summary>
        /// Builds the defaults first, then copies in each loaded value. A loaded key with no
        /// default is appended as a new item, while a known key keeps its default metadata and
        /// takes only the value. If a key appears twice, the later value wins, because the second
        /// pass finds the item the first pass appended.
        /// </summary>
        public static void Initialize(ConfigurationData configData)
        {
            Initialize();
            foreach (ConfigurationItem item in configData)
            {
                var existentItem = Properties.FirstOrDefault(i=>i.ConfigurationKey == item.ConfigurationKey);
                if (existentItem == null)
                {
                    existentItem = new ConfigurationItem(item.ConfigurationKey,item.ConfigurationValue,item.ValidationExpression,item.ConfigType,item.FriendlyName);
                    Properties.Add(existentItem);
                }
                // This runs for both branches; for existing items it is the only place the loaded
                // value is applied.
                existentItem.ConfigurationValue = item.ConfigurationValue;
            }
            // Re-snapshot so loaded values, not defaults, are the baseline for change detection.
            updateOriginalValues();
        }

        internal static string getPropertyValue(string configurationKey)
        {
            if (Properties == null)
            {
                throw new Exception("Configurações não carregadas");
            }
            else
            {
                // First throws if no item has this key, rather than returning null.
                return Properties.First(it => it.ConfigurationKey == configurationKey).ConfigurationValue;
            }
        }

        /// <summary>
        /// An unknown key is ignored silently. The snapshot is not touched, so isPropertyChanged
        /// reports the edit until updateOriginalValues runs.
        /// </summary>
        internal static void setPropertyValue(string configurationKey, string newValue)
        {
            ConfigurationItem prop = Properties.FirstOrDefault(it => it.ConfigurationKey == configurationKey);
            if (prop != null)
            {
                prop.ConfigurationValue = newValue;
            }
        }

        internal static bool isPropertyChanged(string configurationKey)
        {
            if (Properties == null)
            {
                throw new Exception("Configurações não carregadas");
            }
            else
            {
                // For example, if the port is set from "11001" to "12000", this returns true;
                // setting it back to "11001" returns false. Comparison is exact and
                // case-sensitive, so "True" versus "true" counts as a change.
                var value = Properties.First(it => it.ConfigurationKey == configurationKey).ConfigurationValue;
                var originalValue = _Originalconfig[configurationKey];
                return value != originalValue;
            }
        }
        internal static void updateOriginalValues()
        {
            if (_Originalconfig == null)
            {
                // The dictionary is created once and cleared on later calls, so the snapshot
                // always mirrors the current list exactly.
                _Originalconfig = new Dictionary<string, string>();
            }
            else
            {
                _Originalconfig.Clear();
            }
            foreach (var item in _config)
            {                
                _Originalconfig.Add(item.ConfigurationKey, item.ConfigurationValue);
            }

        }

    }
}
