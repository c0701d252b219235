// Does the host program's part, and no more: creates the plug-in, reads the operation's envio from
// an XML file, calls the plug-in as IPluginSolucao and prints its reply on standard output.
using nfsecomum;
using nfsetipos;
using plugins;
using System;
using System.IO;
using System.Xml.Serialization;

/// <summary>
/// Runs one plug-in operation from the command line the way the host would. The first argument
/// picks the operation, the second names an XML file that is deserialized into that operation's
/// envio, and the third is the shared folder. Versao and RetornaURLs need only the operation. Every
/// other operation needs all three arguments, and a missing or unknown operation prints the usage
/// and exits with 1. The plug-in fills resposta by ref, and Main prints it and exits with 0.
/// </summary>
static class Program
{
    /// <summary>
    /// A missing file or XML that does not fit T throws out of Main uncaught, and the using block
    /// closes the stream either way.
    /// </summary>
    static T Ler<T>(string arquivo)
    {
        using (FileStream xml = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(xml);
    }

    static int Uso()
    {
        Console.Error.WriteLine("uso: example <Versao|RetornaURLs|EnviarLoteRps|EnviarLoteRpsSincrono|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse|CancelarNfse> [envio.xml] [url]");
        return 1;
    }

    static int Main(string[] args)
    {
        IPluginSolucao plugin = new plugin_valrofen();
        string resposta = null;
        string homologacao = null;
        // With no arguments the operation is "", which fails the checks below and ends in Uso.
        string operacao = args.Length > 0 ? args[0] : "";

        if (operacao == "Versao")
            plugin.Versao(ref resposta);
        else if (operacao == "RetornaURLs")
        {
            plugin.RetornaURLs(ref resposta, ref homologacao);
            // Prints production on the first line and homologation on the second.
            resposta = resposta + Environment.NewLine + homologacao;
        }
        else if (args.Length < 3)
            return Uso();
        else
        {
            // The host hands the plug-in its shared folder as a full path.
            string url = Path.GetFullPath(args[2]);
            switch (operacao)
            {
                case "EnviarLoteRps":
                    // No certificate is passed, so the plug-in gets null for it.
                    plugin.LinxEnviarLoteRps(Ler<LinxEnviarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // 3 attempts with an intervalo of 1000, in whatever unit the plug-in gives
                    // that value.
                    plugin.LinxEnviarLoteRpsSincrono(Ler<LinxEnviarLoteRpsEnvio>(args[1]), url, null, 3, 1000, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.LinxConsultarLoteRps(Ler<LinxConsultarLoteRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.LinxConsultarNfseRps(Ler<LinxConsultarNfseRpsEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.LinxConsultarNfse(Ler<LinxConsultarNfseEnvio>(args[1]), url, null, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.LinxCancelarNfse(Ler<LinxCancelarNfseEnvio>(args[1]), url, null, ref resposta);
                    break;
                default:
                    return Uso();
            }
        }
        Console.WriteLine(resposta);
        return 0;
    }
}
