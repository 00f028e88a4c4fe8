using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Base
{
    [XmlRoot("Product")]
    public class ProductConfiguration
    {
        /// <summary>
        /// Name of the product
        /// </summary>
        [XmlElement]
        public string Name { get; set; }

        /// <summary>
        /// Version of the product
        /// </summary>
        [XmlElement]
        public string Version { get; set; }

        /// <summary>
        /// When more roles exists, checks for every role
        /// </summary>
        [XmlArrayItem("Role"), XmlArray("Roles")]
        public List<ProductRole> Roles { get; set; }

        /// <summary>
        /// Checks the product configuration
        /// </summary>
        /// <returns>The list of errors. Empty list if there isn't errors</returns>
        public List<string> Validate()
        {
            var errors = new List<string>();
            if (string.IsNullOrEmpty(Name))
            {
                errors.Add(Resources.Error_ProductNameRequired);
            }
            // A missing or empty role list skips every role and command check below.
            if ((Roles == null) || (!Roles.Any()))
            {
                errors.Add(Resources.Error_NumberOfRole);
            }
            else
            {
                // Fails when any role has a null or empty name, or when two names are the same once
                // trimmed.
                if (Roles.Where(r => !string.IsNullOrEmpty(r.Name)).Select(r => r.Name.Trim()).Distinct().Count() !=
                    Roles.Count)
                {
                    errors.Add(Resources.Error_NumberOfRole);
                }
                if (Roles.Any(r => (r.Commands == null) || (r.Commands.Count == 0)))
                {
                    errors.Add(Resources.Error_NumberOfTest);
                }

                if (Roles.Where(c => c.Commands != null).Any(r => r.Commands.Any(ww => string.IsNullOrEmpty(ww.Execute))))
                {
                    errors.Add(Resources.Error_CommandExecuteRequired);
                }

                foreach (var role in Roles)
                {
                    if (role.Commands == null) continue;
                    foreach (var command in role.Commands)
                    {
                        if (string.IsNullOrEmpty(command.Execute)) continue;
                        // Each test is created only to check its parameters and is disposed at
                        // once.
                        using (var test = BaseTestHelper.FindTest(command))
                        {
                            if (test != null)
                            {
                                errors.AddRange(test.CheckParams(command.Parameters));
                            }
                            else
                            {
                                errors.Add(string.Format(Resources.Error_UnknownCommand, command.Execute));
                            }
                        }
                    }
                }
            }
            // The same message can come from several roles or commands, so repeats are removed.
            return errors.Distinct().ToList();
        }
    }

    public class ProductRole
    {
        /// <summary>
        /// Name of the role
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Role description
        /// </summary>
        [XmlAttribute]
        public string Description { get; set; }

        /// <summary>
        /// Command descriptions with parameters grouped by a role
        /// </summary>
        [XmlArrayItem("Command"), XmlArray("Commands")]
        public List<ProductCommand> Commands { get; set; }
    }

    [Serializable]
    public class ProductCommand
    {
        #region Ctor

        public ProductCommand()
        {
            // Ignored by XML serialization, so a new ID is made every time a configuration is
            // loaded.
            ProductCommandID = Guid.NewGuid();
        }

        #endregion

        #region Properties


        /// <summary>
        /// Product Command ID
        /// </summary>
        [XmlIgnore]
        public Guid ProductCommandID { get; private set; }


        /// <summary>
        /// Name of the test, what should be execute
        /// </summary>
        [XmlAttribute]
        public string Execute { get; set; }

        /// <summary>
        /// Description of the test
        /// </summary>
        [XmlAttribute]
        public string Description { get; set; }

        /// <summary>
        /// Link that is display on fail
        /// </summary>
        [XmlElement("OnFailShowLink")]
        public ProductCommandOnFailShowLink FailShowLink { get; set; }

        /// <summary>
        /// List of parameters that are used to execute the test
        /// </summary>
        [XmlArrayItem("Parameter"), XmlArray("Parameters")]
        public TestParameterCollection Parameters { get; set; }

        #endregion
    }

    /// <summary>
    /// On fail shows the link
    /// </summary>
    [Serializable]
    public class ProductCommandOnFailShowLink
    {
        /// <summary>
        /// Url of the link
        /// </summary>
        [XmlAttribute]
        public string Href { get; set; }
    }

    /// <summary>
    /// Represents the paramater
    /// </summary>
    [Serializable]
    public class ProductCommandParameter
    {
        /// <summary>
        /// Name of the parameter
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Description of the parameter
        /// </summary>
        [XmlAttribute]
        public string Description { get; set; }

        /// <summary>
        /// Value of the parameter
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }
}
