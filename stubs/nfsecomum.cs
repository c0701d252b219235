// Stand-in for the host program's library nfsecomum, which can't be had here: only the members
// that plugin_valrofen uses, so that the plug-in builds and runs outside the host.
using System;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
    // The host loads each plug-in and calls it through this interface.
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void LinxEnviarLoteRps(LinxEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void LinxEnviarLoteRpsSincrono(LinxEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void LinxConsultarLoteRps(LinxConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void LinxConsultarNfseRps(LinxConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void LinxConsultarNfse(LinxConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void LinxCancelarNfse(LinxCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    // The host's log; here each line goes to standard error, so that a reply on standard output stays clean.
    public static class Log
    {
        public static void WriteLine(string texto)
        {
            Console.Error.WriteLine(texto);
        }
    }

    public static class Rotinas
    {
        // The host's standard reply for an operation that a plug-in does not offer.
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Operação " + operacao + " não implementada neste plugin</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
