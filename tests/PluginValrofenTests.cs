/*
 * Drives plugin_valrofen through IPluginSolucao, the way the host does, against a random folder
 * under the temp path. xUnit builds a new instance for each test, so the constructor gives every
 * test an empty folder and Dispose deletes it with everything the plug-in wrote. The lot test
 * builds a two-RPS lot and checks the fixed-width text file record by record. The query tests
 * first plant a return XML under Linx_Retorno_<CNPJ> and then read the reply's Situacao and
 * message. The last test covers the operations the plug-in does not offer, its version and the
 * split of a protocol.
 */
using nfsecomum;
using nfsetipos;
using plugins;
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

public class PluginValrofenTests : IDisposable
{
    const string CNPJ = "11222333000181";
    readonly string url = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly IPluginSolucao plugin = new plugin_valrofen();

    public PluginValrofenTests() { Directory.CreateDirectory(url); }

    public void Dispose() { Directory.Delete(url, true); }

    /// <summary>
    /// Each RPS has ValorServicos 1000, an unconditional discount of 50 and Aliquota 5, so every
    /// record 4 below expects a base of 950.00, written as 00000095000, and a rate of 0500.
    /// </summary>
    static tcDeclaracaoPrestacaoServico Rps(string numero, DateTime data, int municipioServico, int municipioTomador, string uf, string numeroEndereco, string discriminacao)
    {
        return new tcDeclaracaoPrestacaoServico { InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico {
            Rps = new tcInfRps { IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "U", Tipo = 1 }, DataEmissao = data },
            Prestador = new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ } },
            Servico = new tcDadosServico { CodigoMunicipio = municipioServico, ItemListaServico = "0107", IssRetido = 1, ExigibilidadeISS = 1, CodigoCnae = 620100, Discriminacao = discriminacao,
                Valores = new tcValoresDeclaracaoServico { ValorServicos = 1000, DescontoIncondicionado = 50, Aliquota = 5 } },
            Tomador = new tcDadosTomador { RazaoSocial = "Cliente " + numero,
                IdentificacaoTomador = new tcIdentificacaoTomador { CpfCnpj = new tcCpfCnpj { Item = "123.456.789-09" }, InscricaoMunicipal = "555" },
                Endereco = new tcEndereco { Endereco = "Rua A", Numero = numeroEndereco, Uf = uf, Cep = "01001000", CodigoMunicipio = municipioTomador } } } };
    }

    static LinxComplementoRps Complemento(string numero, string inscricaoEstadual, string municipio)
    {
        return new LinxComplementoRps { IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "U", Tipo = 1 }, InscricaoEstadualTomador = inscricaoEstadual, NomeMunicipioTomador = municipio };
    }

    // Two RPS: 45 served in the provider's own municipality, 46 served elsewhere for a taker from a third one.
    static LinxEnviarLoteRpsEnvio Lote(string arquivo)
    {
        return new LinxEnviarLoteRpsEnvio {
            Arquivo = arquivo,
            EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new tcLoteRps { NumeroLote = "7", InscricaoMunicipal = "12345", ListaRps = new[] {
                Rps("45", new DateTime(2024, 3, 5), 3550308, 3550308, "SP", "0", "Servico local"),
                Rps("46", new DateTime(2024, 3, 1), 3304557, 3106200, "MG", " ", new string('x', 80) + new string('y', 80) + "fim") } } },
            ComplementoLote = new LinxComplementoLote { DadosPrestador = new tcDadosPrestador { Endereco = new tcEndereco { CodigoMunicipio = 3550308, Uf = "SP" } } },
            ComplementoRps = new[] { Complemento("45", "ISENTO", "SAO PAULO"), Complemento("46", "123456", "BELO HORIZONTE") } };
    }

    [Fact]
    public void EnviarLoteRps_GravaRegistrosDoLote()
    {
        LinxEnviarLoteRpsEnvio envio = Lote("lote");
        // Makes RPS 46 differ from RPS 45 in IssRetido: 45 keeps 1 and expects R in record 4,
        // while 46 gets 2 and expects A.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.IssRetido = 2;
        string resposta = null;
        plugin.LinxEnviarLoteRps(envio, url, null, ref resposta);

        // Parsing the reply first makes the test fail on XML that is not well formed, before it
        // looks for code 00.
        Assert.Contains("<Codigo>00</Codigo>", XDocument.Parse(resposta).ToString());
        Assert.True(Directory.Exists(Path.Combine(url, "Linx_Retorno_" + CNPJ)));
        // An Arquivo of "lote" with no dot is written as lote.txt.
        string[] linhas = File.ReadAllLines(Path.Combine(url, "lote.txt"));
        Assert.Equal(11, linhas.Length);
        // Record 1 holds 10006, the municipal registration padded to 10, the lot number padded to
        // 6, then the earliest and the latest emission dates. RPS 46 (01/03) comes first here even
        // though RPS 45 (05/03) is listed first.
        Assert.Equal("10006" + "0000012345" + "000007" + "01032024" + "05032024", linhas[0]);

        // Record 2 holds RPS, the number padded to 12 and the date as ddMMyyyy.
        Assert.Equal("2RPS  00000000004505032024", linhas[1]);
        // The CPF loses its punctuation and is padded to 14. ISENTO gives 20 zeros in the
        // state-registration field, while 123456 for RPS 46 is padded with zeros.
        Assert.StartsWith("3" + "12345678909   " + "Cliente 45".PadRight(80) + "0000000555" + "00000000000000000000", linhas[2]);
        // An address number of "0" here and " " for RPS 46 both give S/N.
        Assert.Equal("S/N       ", linhas[2].Substring(260, 10));
        Assert.Equal("SAO PAULO".PadRight(40) + "SP" + "01001000" + "N", linhas[2].Substring(365));
        Assert.StartsWith("4" + "0620100" + "SP3550308" + "R1" + "00000095000" + "00000000000" + "00000095000" + "0500", linhas[3]);
        Assert.Equal("5" + "Servico local".PadRight(80), linhas[4]);

        Assert.Equal("2RPS  00000000004601032024", linhas[5]);
        // RPS 46 has the taker registration 555 but expects zeros. Its taker is in 3106200, not in
        // the provider's 3550308.
        Assert.StartsWith("3" + "12345678909   " + "Cliente 46".PadRight(80) + "0000000000" + "00000000000000123456", linhas[6]);
        Assert.Equal("S/N       ", linhas[6].Substring(260, 10));
        Assert.Equal("BELO HORIZONTE".PadRight(40) + "MG", linhas[6].Substring(365, 42));
        // Record 4's UF and municipality come from the taker's address, MG3106200, not from the
        // service municipality 3304557.
        Assert.StartsWith("4" + "0620100" + "MG3106200" + "A7", linhas[7]);
        // A 163-character description is cut into 80-character record-5 lines, and the last line
        // is padded with spaces.
        Assert.Equal(new[] { "5" + new string('x', 80), "5" + new string('y', 80), "5" + "fim".PadRight(80) }, new[] { linhas[8], linhas[9], linhas[10] });

        // Exigibility 6 keeps its own code, Simples Nacional overrides the exigibility code, an RPS
        // may have no taker, and a name with a dot gets no ".txt".
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 6;
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = 1;
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador = null;
        envio.Arquivo = "lote.v2";
        plugin.LinxEnviarLoteRps(envio, url, null, ref resposta);
        linhas = File.ReadAllLines(Path.Combine(url, "lote.v2"));
        // With exigibility 6, RPS 45 expects R2 where it had R1.
        Assert.StartsWith("4" + "0620100" + "SP3550308" + "R2", linhas[3]);
        // With no taker, the 14-character document and the 80-character name are blank and the
        // registration is zeros.
        Assert.StartsWith("3" + new string(' ', 94) + "0000000000", linhas[6]);
        // With no taker, UF is blank and the municipality is 0000000. Simples Nacional turns RPS
        // 46's code from 7 into 5.
        Assert.StartsWith("4" + "0620100" + "  0000000" + "A5", linhas[7]);
    }

    string Consultar(string protocolo, string arquivo)
    {
        // Plants ret.xml as the plug-in's return data. RPS 44 has only a number, and RPS 45 also
        // has an authenticity code and a date.
        Directory.CreateDirectory(Path.Combine(url, "Linx_Retorno_" + CNPJ));
        File.WriteAllText(Path.Combine(url, "Linx_Retorno_" + CNPJ, "ret.xml"),
            "<NewDataSet><Table><_rps>44</_rps><_numeronota>900</_numeronota></Table>" +
            "<Table><_rps>45</_rps><_numeronota>901</_numeronota><_autenticidade>AB12</_autenticidade><_dataemissao>2024-03-05</_dataemissao></Table></NewDataSet>");
        LinxConsultarLoteRpsEnvio envio = new LinxConsultarLoteRpsEnvio { Arquivo = arquivo,
            ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio { Protocolo = protocolo, Prestador = new tcIdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = CNPJ } } } };
        string resposta = null;
        plugin.LinxConsultarLoteRps(envio, url, null, ref resposta);
        // Fails the test if the reply is not well-formed XML.
        XDocument.Parse(resposta);
        return resposta;
    }

    [Fact]
    public void ConsultarLoteRps_RespondeNotaDoRps()
    {
        // The protocol "U.45" is series U and RPS 45. The file list "missing|ret" expects success
        // because ret.xml exists, though missing.xml does not.
        string resposta = Consultar("U.45", "missing|ret");
        Assert.Contains("<Situacao>4</Situacao>", resposta);
        // The date 2024-03-05 comes back with a time of midnight.
        Assert.Contains("<Numero>901</Numero><CodigoVerificacao>AB12</CodigoVerificacao><DataEmissao>2024-03-05T00:00:00</DataEmissao>", resposta);
        Assert.Contains("<IdentificacaoRps><Numero>45</Numero>", resposta);
    }

    [Theory]
    [InlineData("U.99", "ret", "O RPS de número 99, não foi encontrado")]
    [InlineData("U.45", "missing", "O aquivo 'missing.xml', não foi encotrado")]
    [InlineData("U45", "ret", "Protocolo informado incorreto!")]
    [InlineData("", "ret", "Protocolo não foi informado!")]
    public void ConsultarLoteRps_Erros(string protocolo, string arquivo, string mensagem)
    {
        string resposta = Consultar(protocolo, arquivo);
        Assert.Contains("<Situacao>2</Situacao>", resposta);
        Assert.Contains(mensagem, resposta);
    }

    [Fact]
    public void OperacoesSemSuporte_Versao_Protocolo()
    {
        string resposta = null;
        // One attempt with an intervalo of 1, so that nothing waits if the operation is ever
        // offered.
        plugin.LinxEnviarLoteRpsSincrono(Lote("x"), url, null, 1, 1, ref resposta);
        Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono"), resposta);
        plugin.LinxConsultarNfseRps(new LinxConsultarNfseRpsEnvio(), url, null, ref resposta);
        Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfseRps"), resposta);
        plugin.LinxConsultarNfse(new LinxConsultarNfseEnvio(), url, null, ref resposta);
        // The ConsultarNfse reply names the operation ConsultarNfseFaixa.
        Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa"), resposta);
        plugin.LinxCancelarNfse(new LinxCancelarNfseEnvio(), url, null, ref resposta);
        Assert.Equal(Rotinas.OperacaoNaoImplementada("CancelarNfse"), resposta);

        string versao = null;
        plugin.Versao(ref versao);
        Assert.Equal("4", versao);
        string numero = null, serie = null;
        // The part before the dot is the series, and the part after it is the number.
        plugin_valrofen.ExtraiSerieNumRpsProtocolo("A1.123", ref numero, ref serie);
        Assert.Equal(new[] { "A1", "123" }, new[] { serie, numero });
    }
}
