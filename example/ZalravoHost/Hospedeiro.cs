// Exemplo que faz o papel do Civil 3D (o hospedeiro), que não pode ser obtido aqui: abre o desenho de exemplo
// no substituto da API (stubs/), carrega o plug-in como o NETLOAD e executa os comandos digitados em "Command:".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Zalravo
{
    public static class Hospedeiro
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Uso: ZalravoHost.exe <caminho do plug-in Zalravo.dll>");
                return 1;
            }
            AcAp.Application.DocumentManager.MdiActiveDocument = new Document(DesenhoExemplo.Criar());
            var comandos = CarregarPlugin(args[0]);

            Console.Write("Command: ");
            for (string linha; (linha = Console.ReadLine()) != null; Console.Write("Command: "))
            {
                string nome = linha.Trim();
                if (nome == "")
                    continue;
                if (!comandos.ContainsKey(nome))
                {
                    Console.WriteLine($"Comando desconhecido: \"{nome}\".");
                    continue;
                }
                try
                {
                    ExecutarComando(comandos, nome);
                }
                catch (TargetInvocationException erro)
                {
                    Console.WriteLine(erro.InnerException);
                }
            }
            return 0;
        }

        // Como o NETLOAD: carrega o assembly e registra os métodos marcados com [CommandMethod]
        public static Dictionary<string, MethodInfo> CarregarPlugin(string caminho)
        {
            return Assembly.LoadFrom(caminho).GetTypes()
                .SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
        }

        // Um comando de instância roda numa instância nova da sua classe
        public static void ExecutarComando(Dictionary<string, MethodInfo> comandos, string nome)
        {
            MethodInfo metodo = comandos[nome];
            metodo.Invoke(metodo.IsStatic ? null : Activator.CreateInstance(metodo.DeclaringType), null);
        }
    }
}
