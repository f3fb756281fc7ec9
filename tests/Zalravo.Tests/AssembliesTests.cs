/*
 * Runs the ListarAssemblies command on the example drawing and checks the JSON it writes. In
 * "assemblies", an assembly row is followed by one row per subassembly. In "SubAssemblies", each
 * subassembly has a heading row followed by its point rows, and the Id fields tie the two arrays
 * together.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zalravo
{
    public class AssembliesTests
    {
        [Fact]
        public void ListarAssembliesEscreveAsMontagensESubassembliesComOsSeusPontos()
        {
            // O caminho do comando, C:/users/usuario/Downloads, fica relativo à pasta de trabalho fora do Windows
            string anterior = Environment.CurrentDirectory;
            // The working directory is shared by the whole process, so this relies on test
            // parallelization being off for the assembly.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                Directory.CreateDirectory("C:/users/usuario/Downloads");
                ExportacaoTests.Executar(DesenhoExemplo.Criar(), "ListarAssemblies");
                JObject json = JObject.Parse(File.ReadAllText("C:/users/usuario/Downloads/assemblies.zalravo"));

                var assemblies = json["assemblies"];
                Assert.Equal(new[] { "Pista Simples", null, null }, assemblies.Select(a => (string)a["Assembly Name"]));
                Assert.Equal(new[] { null, "Faixa Esquerda", "Faixa Direita" }, assemblies.Select(a => (string)a["Subassembly Name"]));
                var subassemblies = json["SubAssemblies"];
                // Each subassembly takes a heading row and two point rows, so the right lane
                // starts at index 3 and its second point is index 5. That point is expected as the
                // Point (0, 3.5, 99.93) it was built with.
                Assert.Equal(new[] { "Faixa Esquerda", null, null, "Faixa Direita", null, null }, subassemblies.Select(s => (string)s["Subassembly Name"]));
                Assert.Equal((string)assemblies[0]["Assembly Id"], (string)subassemblies[0]["Assembly ID"]);
                Assert.Equal((string)assemblies[2]["Subassembly Id"], (string)subassemblies[3]["SubAssembly Id"]);
                Assert.Equal(2, (int)subassemblies[3]["Pontos"]);
                Assert.Equal(new[] { 0, 3.5, 99.93 }, new[] { "Estaca", "Offset", "Elevação" }.Select(c => (double)subassemblies[5][c]));
            }
            finally
            {
                Directory.Delete(Environment.CurrentDirectory, true);
                Environment.CurrentDirectory = anterior;
            }
        }
    }
}
