/*
 * Loads the print template files from the Resources folder under the application base directory
 * into static fields and hands them out under one shared lock. InitializationTemplates must run
 * first; until then the getters return empty strings, a null list config or an empty blank-check
 * object. Each loader throws when its file is missing or empty, because GetFileContent turns read
 * errors into an empty string. The blank-check template comes from the GlobalTemplateCheck
 * setting, with xml-check.xml as the fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KKMCommon.Models;
using NLog;

namespace KKMLib.Printer
{
    public class TemplateHelper
    {
        private static object _Lock = new object();

        private static string _XmlCheck = "";
        private static string _InfoCheck = "";
        private static string _XmlBlank = "";
        private static XmlBlankCheckType _XmlBlankCheckType = new XmlBlankCheckType();
        private static TemplatesListConfig _Templates;
        /// <summary>
        /// Maps the string value of each XmlTemplate back to its member, so a configured name can
        /// be turned into the enum.
        /// </summary>
        private static Dictionary<string, XmlTemplate> _XmlTemplateMapping = new Dictionary<string, XmlTemplate>
        {
            { XmlTemplate.Dubai.GetStringValue(), XmlTemplate.Dubai },
            { XmlTemplate.Kazakhstan.GetStringValue(), XmlTemplate.Kazakhstan },
            { XmlTemplate.Undefined.GetStringValue(), XmlTemplate.Undefined },
        };

        public static string GetBlank()
        {
            lock (_Lock)
            {
                return _XmlBlank;
            }
        }

        public static string GetInfoCheck()
        {
            lock (_Lock)
            {
                return _InfoCheck;
            }
        }

        public static string GetXmlCheck()
        {
            lock (_Lock)
            {
                return _XmlCheck;
            }
        }

        /// <summary>
        /// Returns the one shared instance, so the object a caller holds reflects later changes to
        /// Content and Template made by initialization.
        /// </summary>
        public static XmlBlankCheckType GetBlankCheckType()
        {
            lock (_Lock)
            {
                return _XmlBlankCheckType;
            }
        }

        public static TemplatesListConfig GetTemplateListConfig()
        {
            lock (_Lock)
            {
                return _Templates;
            }
        }

        /// <summary>
        /// Reads GlobalTemplateCheck without the lock or a null check, so AppConstantParameters and
        /// that value must be non-null; any name not in the mapping gives Undefined.
        /// </summary>
        public static XmlTemplate XmlBlankDefAndGetType()
        {
            if (!_XmlTemplateMapping.TryGetValue(AppConstantSettings.AppConstantParameters.GlobalTemplateCheck,
                out XmlTemplate template))
            {
                template = XmlTemplate.Undefined;
            }

            return template;
        }

        public static void InitializationTemplates()
        {
            // The blank-check loader runs first; the first loader that fails throws, so the later
            // templates stay unloaded while earlier ones are kept.
            InitalizationBlankCheck();
            InitializationRouteSheet();
            InitializationCheck();
            InitializationInfoCheck();
            InitializationBlank();
        }

        private static void InitializationRouteSheet()
        {
            lock (_Lock)
            {
                var file = "route-sheet.xml";
                var content = GetFileContent(file);
                if (content == "") throw new Exception($"{file} - не найден или пуст");

                // Stores the parsed config, so later Get calls work on this one deserialized
                // object.
                _Templates = TemplatesListConfig.LoadFrom(content);
            }
        }

        private static void InitializationInfoCheck()
        {
            lock (_Lock)
            {
                var file = "info-check.xml";
                var content = GetFileContent(file);
                if (content == "") throw new Exception($"{file} - не найден или пуст");

                _InfoCheck = content;
            }
        }

        private static void InitializationCheck()
        {
            lock (_Lock)
            {
                var file = "xml-check.xml";
                var content = GetFileContent(file);
                if (content == "") throw new Exception($"{file} - не найден или пуст");

                _XmlCheck = content;
            }
        }

        private static void InitializationBlank()
        {
            lock (_Lock)
            {
                var file = "xml-small.xml";
                var content = GetFileContent(file);
                if (content == "") throw new Exception($"{file} - не найден или пуст");

                _XmlBlank = content;
            }
        }

        private static void InitalizationBlankCheck()
        {
            lock (_Lock)
            {
                var file = "";
                var content = "";

                try
                {
                    // With no settings object the method returns early and leaves
                    // _XmlBlankCheckType unchanged, which is empty on a first run.
                    if (AppConstantSettings.AppConstantParameters == null) return;

                    if (!string.IsNullOrEmpty(AppConstantSettings.AppConstantParameters.GlobalTemplateCheck))
                    {
                        // The setting serves both as the file name to read and as the key for
                        // XmlBlankDefAndGetType, so a specific type is found only when the file
                        // name equals an XmlTemplate string value.
                        file = AppConstantSettings.AppConstantParameters.GlobalTemplateCheck;
                        content = GetFileContent(file);
                        if (content == "") throw new Exception($"{file} - не найден или пуст");

                        _XmlBlankCheckType.Content = content;
                        _XmlBlankCheckType.Template = XmlBlankDefAndGetType();
                    }

                    // The fallback runs when no custom file was loaded; because the object is kept
                    // between calls, a repeated initialization skips it once Content holds earlier
                    // text.
                    if (string.IsNullOrEmpty(_XmlBlankCheckType.Content))
                    {
                        file = "xml-check.xml";
                        content = GetFileContent(file);
                        if (content == "") throw new Exception($"{file} - не найден или пуст");

                        _XmlBlankCheckType.Template = XmlTemplate.Undefined;
                        _XmlBlankCheckType.Content = content;
                    }
                }
                catch (Exception e)
                {
                    LoggerModel.Create(LogLevel.Error, $"TemplateHelper - ошибка: {e}");
                    // Logs at Error and rethrows, so InitializationTemplates stops at this step.
                    throw;
                }

            }
        }

        /// <summary>
        /// Builds BaseDirectory/Resources/name, logs any read exception at Warn and returns an
        /// empty string instead, so a missing file and an empty file look the same to callers.
        /// </summary>
        static string GetFileContent(string name, string subDir = "Resources")
        {
            var tmp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subDir, name);
            var content = "";
            try
            {
                content = File.ReadAllText(tmp);
            }
            catch (Exception e)
            {
                LoggerModel.Create(LogLevel.Warn, $"TemplateHelper - ошибка при попытке чтения содержимого шаблона из файла: {tmp}, ошибка: {e}");
            }

            return content;
        }
    }
}
