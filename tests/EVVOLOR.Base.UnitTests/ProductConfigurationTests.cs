/*
 * Deserializes a sample product with XmlSerializer and checks how elements and attributes map to
 * name, roles, commands and parameters. It then breaks one thing at a time on a fresh copy and
 * expects Validate to report exactly that fault.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using EVVOLOR.Base;
using EVVOLOR.Base.Properties;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    public class ProductConfigurationTests
    {
        private const string Xml =
@"<Product>
  <Name>Demo</Name>
  <Version>1.0</Version>
  <Roles>
    <Role Name=""Server"">
      <Commands>
        <Command Execute=""FileExist"">
          <Parameters>
            <Parameter Name=""Path"">/etc/hostname</Parameter>
            <Parameter Name=""Ok"">true</Parameter>
          </Parameters>
        </Command>
      </Commands>
    </Role>
  </Roles>
</Product>";

        private static ProductConfiguration Read()
        {
            // Every call parses anew, so a change made in one case never reaches the next.
            return (ProductConfiguration)new XmlSerializer(typeof(ProductConfiguration)).Deserialize(new StringReader(Xml));
        }

        [Fact]
        public void ReadsTheXmlLayout()
        {
            var product = Read();

            Assert.Equal("Demo", product.Name);
            var command = Assert.Single(Assert.Single(product.Roles).Commands);
            Assert.Equal("Server", product.Roles[0].Name);
            Assert.Equal("FileExist", command.Execute);
            // Parameter lookup ignores case: "ok" finds the parameter written "Ok".
            Assert.Equal("true", command.Parameters.GetString("ok"));
            Assert.Empty(product.Validate());
        }

        [Fact]
        public void ValidateReportsEachFault()
        {
            var product = Read();
            product.Name = null;
            Assert.Equal(new[] { Resources.Error_ProductNameRequired }, product.Validate());

            product = Read();
            product.Roles.Add(new ProductRole { Name = "Empty", Commands = new List<ProductCommand>() });
            // A role with an empty command list is enough for the number-of-tests error.
            Assert.Equal(new[] { Resources.Error_NumberOfTest }, product.Validate());

            product = Read();
            product.Roles[0].Commands.Add(Checks.Command("Nope"));
            // An unknown Execute name gives a plain message that quotes the name.
            Assert.Equal(new[] { "Unknown command \"Nope\"." }, product.Validate());

            product = Read();
            // Removing index 1 drops Ok, which gives the wrong-parameters error for FileExist
            // listing "Path,OK".
            product.Roles[0].Commands[0].Parameters.RemoveAt(1);
            Assert.Equal(new[] { string.Format(Resources.Error_CommandWrongParams, "FileExist", "Path,OK") }, product.Validate());
        }
    }
}
