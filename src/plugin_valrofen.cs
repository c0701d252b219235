/*
 * Turns an RPS batch into a fixed-width text file in a shared folder, and answers lot queries by
 * searching XML return files kept in a per-CNPJ subfolder of that folder. LinxEnviarLoteRps builds
 * the output path and hands an open writer to Registro. Registro emits one header record, then
 * records 2 to 5 for each RPS, using alfa, num, data and valor to fit every field to its width.
 * LinxConsultarLoteRps splits the requested file names, loads each XML file and matches Table
 * elements by RPS number, building the success or error XML through retornoConsultaLote and
 * retornoConsultarLoteErro. The synchronous send, ConsultarNfseRps, ConsultarNfse and CancelarNfse
 * answer through Rotinas.OperacaoNaoImplementada.
 */
using nfsecomum;
using nfsetipos;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao. Each public Linx method receives the request object and a url
    /// that is used as a folder path, and reports back only through the ref resposta string.
    /// </summary>
    public class plugin_valrofen : IPluginSolucao
    {
        /// <summary>
        /// Value handed back by Versao. VERSAO below is the text written to the log at the start of
        /// each operation, so the two can differ.
        /// </summary>
        private const string VERSAONOVA = "4";

        private const string VERSAO = "v4 04/06/2024";
        private const string NAMESPACE = "";
        /// <summary>
        /// Prefix of the per-provider return folder, with the provider CNPJ appended. For example,
        /// CNPJ 12345678000199 gives Linx_Retorno_12345678000199 under the url folder.
        /// </summary>
        private const string DIR_RETORNO = @"Linx_Retorno_";

        /// <summary>
        /// Copies VERSAONOVA into the ref parameter. The log lines use VERSAO instead.
        /// </summary>
        public void Versao(ref string versao)
        {
            #region documentation

            /*--------------------------------------------------------
            Nome.........: Versao
            Autor........: 
            Data.........: 01/07/2014
            Descrição....: Retorna a versao do plugin.
            Parametros...:
            Entradas.....: Versao, <informar a versao das alterações do plugin>
            Observações..: Todas funções plugins deverão estar num único arquivo plugin_<plugin>.cs.
                           Dentro do código pode ser feita chamadas a no máximo um único outro arquivo contendo funções auxiliares.
            Retorno......: 
            --------------------------------------------------------*/

            #endregion documentation
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both outputs get the same literal, so production and homologation resolve to one and the
        /// same location.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
          #region documentation

          /*--------------------------------------------------------
        Nome.........: RetornaURLs
        Autor........: 
        Data.........: 01/07/2014
        Descrição....: Retorna a url de producao e homologacao do plugin.
        Parametros...: 
        Entradas.....: 
        Observações..:
        Retorno......: <producao> - url de producao
                       <homologacao> - url de homologacao
        --------------------------------------------------------*/
        #endregion documentation
        producao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
      }

      /// <summary>
      /// Writes the batch as a text file instead of calling a service. The path is url plus the
      /// requested file name, and the response is a fixed success message that carries only that
      /// path.
      /// </summary>
      public void LinxEnviarLoteRps(LinxEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            #region documentation

            /*--------------------------------------------------------
          Nome.........: LinxEnviarLoteRps
          Autor........: 
          Data.........: 20/04/2014
          Descrição....: Envia o lote de RPS e armazena o resultado do envio no objeto resposta.
          Parametros...:
          Entradas.....:
           ==> <loteRps> - set de RPS com informacoes do prestador e certificado digital do prestador
           ==> <url> - path do servidor
           ==> <certificado> - certificado digital do prestador, para assinar o XML do lote
           ==> <resposta> - resposta do plugin. 
          Observações..: Muitos dos campos da interface especificado pelo site www.nfse.gov.br são fixos com espaços e/ou zeros
          Retorno......:
          envio.Arquivo - PATH onde é gravado o registro da saída.
          --------------------------------------------------------*/

            #endregion documentation

            Log.WriteLine("plugin_valrofen LinxEnviarLoteRps " + VERSAO);
            // The provider CNPJ is taken from the first RPS only, so ListaRps must hold at least
            // one entry. An empty list throws here, before anything is written.
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item.Trim();

            // Creates the return folder that LinxConsultarLoteRps reads from, under the same url
            // and prefix. Creation is skipped if the folder already exists.
            if (!Directory.Exists(url + @"\" + DIR_RETORNO + cnpj))
                Directory.CreateDirectory(url + @"\" + DIR_RETORNO + cnpj);

            // The output goes directly under url, not into the return folder. A name with no dot
            // gets .txt, so 'lote15' becomes url\lote15.txt, while 'lote15.rem' is kept as it is.
            string path = url + "\\" + envio.Arquivo.Trim();
            if (!envio.Arquivo.Contains("."))
            {
                path = path + ".txt";
            }
            Log.WriteLine("Caminho com arquivo = " + path);

            //Txt
            // Registro writes every line of the fixed-width file. The writer must stay open until
            // it returns, and disposing it flushes the buffered text to disk, even when it throws.
            using (StreamWriter txt = new StreamWriter(path))
                Registro(txt, envio);

            // Success is reported with code 00 once the writer has been disposed. An exception
            // from Registro propagates to the caller before this line runs, so this method never
            // assigns resposta in that case.
            resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + path + " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
        } // LinxEnviarLoteRps

        /// <summary>
        /// Does no work of its own. After logging, resposta gets whatever
        /// Rotinas.OperacaoNaoImplementada builds for the name 'EnviarLoteRpsSincrono'.
        /// </summary>
        public void LinxEnviarLoteRpsSincrono(LinxEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            #region documentation

            /*--------------------------------------------------------
          Nome.........: LinxEnviarLoteRpsSincrono
          Autor........: 
          Data.........: 20/04/2014
          Descrição....: Envia o lote de RPS e armazena o resultado do envio no objeto resposta.
          Parametros...:
          Entradas.....:
           ==> <loteRps> - set de RPS com informacoes do prestador e certificado digital do prestador
           ==> <url> - path do servidor
           ==> <certificado> - certificado digital do prestador, para assinar o XML do lote
           ==> <resposta> - resposta do plugin. 
          Observações..: Muitos dos campos da interface especificado pelo site www.nfse.gov.br são fixos com espaços e/ou zeros
          Retorno......:
          --------------------------------------------------------*/

            #endregion documentation

            Log.WriteLine("plugin_valrofen LinxEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Looks the RPS up in XML return files instead of querying a service. The protocol has the
        /// form serie.numero, and only the part after the first dot is compared. envio.Arquivo
        /// lists one or more file names separated by '|', and each is searched in turn in
        /// url\Linx_Retorno_&lt;cnpj&gt;.
        /// </summary>
        public void LinxConsultarLoteRps(LinxConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            #region documentation

            /*--------------------------------------------------------
          Nome.........: LinxConsultarLoteRps
          Autor........: 
          Data.........: 20/04/2014
          Descrição....: Retorna a consulta de um lote de RPS.
          Parametros...:
          Entradas.....:
           ==> <consultaLote> - set de RPS com informacoes do prestador e certificado digital do prestador
           ==> <url> - path do servidor
           ==> <certificado> - certificado digital do prestador, para assinar o XML do lote
           ==> <resposta> - resposta do plugin. 
          Observações..:
          Retorno......: resposta - conteúdo do arquivo lido, caso os dados procurados sejam encontrados.
          --------------------------------------------------------*/

            #endregion documentation

            Log.WriteLine("plugin_valrofen LinxConsultarLoteRps " + VERSAO);

            // Unlike the send, this CNPJ comes from the query's Prestador. Both operations must
            // see the same trimmed value for the query to find the send's folder.
            string Cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item.Trim();
            string erro = "";
            bool encontrado = false;
            Log.WriteLine("Diretorio de Retorno: " + DIR_RETORNO + Cnpj);
            Log.WriteLine("Nome Arquivo:" + envio.Arquivo);
            Log.WriteLine("Protocolo:" + envio.ConsultarLoteRpsEnvio.Protocolo);
            // The folder is created if missing, so it exists after any query for this CNPJ, even
            // when no file is found.
            if (!Directory.Exists(url + @"\" + DIR_RETORNO + Cnpj))
            {
                Directory.CreateDirectory(url + @"\" + DIR_RETORNO + Cnpj);
            }

            /** Pesquisa RPS em varios arquivos*/
            string[] arquivos = retornaArquivos(envio.Arquivo);

            //-------------------------------------------------------------------------------
            /** Pesquisa RPS em varios arquivos */
            /*
            param envio => parametro com TAG Protocolo, no formato <serieRPS>.<numeroRPS>
            */
            string[] protocolo = envio.ConsultarLoteRpsEnvio.Protocolo == null ? new string[0] : envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');
            // Filled from the matching Table element. Each stays empty if the matching element
            // lacks that child.
            string numeroNfse = "";
            string codigoVerificacao = "";
            string dataEmissao = "";
            string numeroRPS = "";

            //Se protocolo nulo ou vazio e se número do rps inválido
            if (envio.ConsultarLoteRpsEnvio.Protocolo != null && !envio.ConsultarLoteRpsEnvio.Protocolo.Equals(""))
            {
                // A non-empty protocol without a dot, such as '123', splits into one part and is
                // rejected with E99. 'U.123' gives ['U','123'], and 123 is the number searched.
                if (protocolo.Length < 2)
                {
                    erro = "<Codigo>E99</Codigo><Mensagem>Protocolo informado incorreto!</Mensagem><Correcao>Informe outro protocolo!</Correcao>";
                }
                else
                {
                    // Every listed file is scanned even after a match, so a later match overwrites
                    // resposta and the last one wins.
                    for (int i = 0; i < arquivos.Length; i++)
                    {
                        // A missing file sets erro to the missing-file message. erro holds only
                        // the last message, because retornoConsultarLoteErro replaces it on each
                        // call.
                        if (!File.Exists(url + @"\" + DIR_RETORNO + Cnpj + "\\" + arquivos[i]))
                        {
                            Log.WriteLine("Arquivo " + arquivos[i] + ", não encontrado!");
                            retornoConsultarLoteErro(0, 0, "", arquivos[i], DIR_RETORNO + Cnpj, ref erro);
                        }
                        else
                        {
                            Log.WriteLine("Arquivo " + arquivos[i] + ", encontrado com sucesso !");
                            XmlDocument arquivoRetorno = new XmlDocument();

                            // Load parses the whole file. Malformed XML throws out of this method
                            // without setting resposta.
                            arquivoRetorno.Load(url + @"\" + DIR_RETORNO + Cnpj + "\\" + arquivos[i]);
                            // Records are the Table elements in any namespace. Each is tested by a
                            // text search of its OuterXml rather than by reading its child nodes.
                            XmlNodeList nodeLst = arquivoRetorno.GetElementsByTagName("Table", "*");

                            for (int j = 0; j < nodeLst.Count; j++)
                            {
                                XmlNode nodeLstIten = nodeLst[j];
                                string registro = nodeLstIten.OuterXml;

                                // The match needs the exact text <_rps>N</_rps>. A stored value of
                                // 0123, or one with spaces, does not match protocol 'U.123'.
                                if (registro.Contains("<_rps>" + protocolo[1] + "</_rps>"))
                                {
                                    // Only direct children are read. For each known local name the
                                    // text is copied, and a repeated child overwrites the earlier
                                    // value.
                                    foreach (XmlNode comp in nodeLstIten.ChildNodes)
                                    {
                                        if (comp.LocalName.Equals("_numeronota"))
                                            numeroNfse = comp.InnerText;
                                        if (comp.LocalName.Equals("_autenticidade"))
                                            codigoVerificacao = comp.InnerText;
                                        if (comp.LocalName.Equals("_dataemissao"))
                                            dataEmissao = comp.InnerText;
                                        if (comp.LocalName.Equals("_rps"))
                                            numeroRPS = comp.InnerText;
                                    }

                                    // retornoConsultaLote parses dataEmissao as a date, so text
                                    // that is not a date throws here.
                                    resposta = retornoConsultaLote(numeroNfse, codigoVerificacao, dataEmissao, numeroRPS);
                                    encontrado = true;
                                }

                                // Each non-matching Table seen before the first match rewrites
                                // erro with the RPS-not-found message. Once encontrado is true, no
                                // further errors are written.
                                if (!encontrado)
                                {
                                    retornoConsultarLoteErro(0, 0, protocolo[1], arquivos[i], DIR_RETORNO + Cnpj, ref erro);
                                }

                            }
                        } // fim else File.Exists

                    }// fim for arquivos
                }
            }//fim IF NUMERO RPS
            else
            {
                erro = "<Codigo>E99</Codigo><Mensagem>Protocolo não foi informado!</Mensagem><Correcao>Informe o protocolo!</Correcao>";
            }

            // Every failure path ends here with Situacao 2 and the last error text. A successful
            // match skips this, keeping the response built by retornoConsultaLote.
            if (!encontrado)
            {
                resposta = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno>" + erro + "</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

        }   //fim consultarLoteRps

        /// <summary>
        /// Does no work of its own. After logging, resposta gets the text built by
        /// Rotinas.OperacaoNaoImplementada for 'ConsultarNfseRps'.
        /// </summary>
        public void LinxConsultarNfseRps(LinxConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            #region documentation

            /*--------------------------------------------------------
          Nome.........: LinxConsultarNfseRps
          Autor........: 
          Data.........: 20/04/2014
          Descrição....: Retorna a NFSe de acordo com o RPS informado.
          Parametros...:
          Entradas.....:
           ==> <consultaRps> - set de RPS com informacoes do prestador e certificado digital do prestador
           ==> <url> - path do servidor
           ==> <certificado> - certificado digital do prestador, para assinar o XML do lote
           ==> <resposta> - resposta do plugin. 
          Observações..:
          Retorno......:
          --------------------------------------------------------*/

            #endregion documentation
            Log.WriteLine("plugin_valrofen LinxConsultarNfseRps " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }

        /// <summary>
        /// Does no work of its own. The operation name passed is 'ConsultarNfseFaixa', not the
        /// method's own name.
        /// </summary>
        public void LinxConsultarNfse(LinxConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            #region documentation

            /*--------------------------------------------------------
          Nome.........: LinxConsultarNfse
          Autor........: 
          Data.........: 20/04/2014
          Descrição....: Retorna a NFSe de acordo com o numero da nota.
          Parametros...:
          Entradas.....:
           ==> <consultaNfse> - set de NFSE com informacoes inicial e final para retorno das NFses
           ==> <url> - path do servidor
           ==> <certificado> - certificado digital do prestador, para assinar o XML do lote
           ==> <resposta> - resposta do plugin. 
          Observações..:
          Retorno......:
          --------------------------------------------------------*/

            #endregion documentation
            Log.WriteLine("plugin_valrofen LinxConsultarNfse " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
        }

        /// <summary>
        /// Does no work of its own. After logging, resposta gets the text built for 'CancelarNfse'.
        /// </summary>
        public void LinxCancelarNfse(LinxCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            #region documentation

            /*--------------------------------------------------------
          Nome.........: LinxCancelarNfse
          Autor........: 
          Data.........: 20/04/2014
          Descrição....: Cancela a NFSe de número cancelarNfse.IdentificacaoNfse.Numero  localizada no webservice da prefeitura.
          Parametros...:
          Entradas.....:
           ==> <cancelarNfse> - set de NFSE com informacoes para cancelar uma NFSe, inclusive código de cancelamento
           ==> <url> - path do servidor
           ==> <certificado> - certificado digital do prestador, para assinar o XML do lote
           ==> <resposta> - resposta do plugin. 
          Observações..:
          Retorno......:
          --------------------------------------------------------*/
            #endregion documentation
            Log.WriteLine("plugin_valrofen LinxCancelarNfse " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        #region Funcoes Auxiliares

        //Deve retornar sempre um XML valido
        private string ConsultarSituacaoLoteRps(LinxConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            // Returns the text built for 'EnviarLoteRpsSincrono', the same operation name that
            // LinxEnviarLoteRpsSincrono uses.
            return Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Left-aligned text field. Null becomes empty and the value is trimmed, then cut to tam
        /// characters or padded with spaces on the right. For example, alfa("ABC", 5) gives "ABC  "
        /// and alfa("ABCDEFG", 5) gives "ABCDE".
        /// </summary>
        private string alfa(string valor, int tam)
        {
            if (valor == null)
                valor = "";
            else
                valor = valor.Trim();
            if (valor.Length > tam)
                return valor.Substring(0, tam);
            else
                return valor.PadRight(tam, ' ');
        }

        /// <summary>
        /// Formats the integer with ToString and pads it like the string overload. A negative
        /// number keeps its minus sign, so -5 with tam 3 gives "0-5".
        /// </summary>
        private string num(int valor, int tam)
        {
            return num(valor.ToString(), tam);
        }

        /// <summary>
        /// Right-aligned numeric field, trimmed and padded with zeros on the left: num("123", 6)
        /// gives "000123". Longer input keeps its leftmost tam characters, so num("1234567", 6)
        /// gives "123456". Non-digit characters pass through unchanged.
        /// </summary>
        private string num(string valor, int tam)
        {
            if (valor == null)
                valor = "";
            else
                valor = valor.Trim();
            if (valor.Length > tam)
                return valor.Substring(0, tam);
            else
                return valor.PadLeft(tam, '0');
        }

        /// <summary>
        /// Eight digits with no separators: two-digit day, two-digit month, then the four-digit
        /// year.
        /// </summary>
        private string data(DateTime valor)
        {
            return valor.ToString("ddMMyyyy");
        }

        /// <summary>
        /// Six digits: the hour on the 12-hour clock with no AM/PM marker, then minutes and
        /// seconds.
        /// </summary>
        private string hora(DateTime valor)
        {
            return valor.ToString("hhmmss");
        }

        /// <summary>
        /// Fourteen digits, year first, with the same 12-hour hour field as hora.
        /// </summary>
        private string datahora(DateTime valor)
        {
            return valor.ToString("yyyyMMddhhmmss");
        }

        /// <summary>
        /// Builds a fixed-width amount by formatting with a zero-padded pattern and then deleting
        /// both '.' and ',', so the decimal separator disappears whatever the culture. 1234.5 as
        /// valor becomes 000001234.50 and then 00000123450, eleven digits with two implied
        /// decimals. 5 as aliquota gives 0500. Any other tipo returns eleven zeros without looking
        /// at the value.
        /// </summary>
        private string valor(decimal valor, string tipo)
        {
            String formato;
            switch (tipo)
            {
                case "valor":
                    formato = "000000000.00";
                    break;
                case "aliquota":
                    formato = "00.00";
                    break;
                case "quantidade":
                    formato = "0000000";
                    break;
                default:
                    return "00000000000";
            }
            // Values of a billion or more gain leading digits and negative values keep a minus
            // sign, so a valor field is exactly 11 characters only from 0 to 999999999.99.
            return valor.ToString(formato).Replace(".", "").Replace(",", "");
        }

        /// <summary>
        /// Returns the text from the first character that is not '0' onward, so '000120' gives
        /// '120'. An empty or all-zero string gives '0', and a null string throws on Length.
        /// </summary>
        private string retiraZeroEsquerda(string valor)
        {
            string resultado = "0";
            for (int i = 0; i < valor.Length; i++)
            {
                if (!valor[i].Equals('0'))
                {
                    resultado = valor.Substring(i);
                    break;
                }
            }
            return resultado;
        }

        //-------------------------------------------------------------------
        //Informe o Arquivo a ser Pesquisado: <protocolo> | para vários
        //-------------------------------------------------------------------    
        //-------------------------------------------------------------------
        // Retorna Array com o Nome dos Arquivos
        //-------------------------------------------------------------------
        private string[] retornaArquivos(string nomeArquivos)
        {
            // Splits on '|' without trimming, so 'a| b' yields 'a' and ' b'. An empty string
            // yields one empty name, which becomes '.xml'.
            string[] arquivos;
            arquivos = nomeArquivos.Split('|');

            Log.WriteLine("Numero Arquivos:" + arquivos.Length);

            for (int i = 0; i < arquivos.Length; i++)
            {
                // A name with no dot gets .xml, so 'ret01' becomes 'ret01.xml'. A name that
                // already has any dot is used as given.
                if (!arquivos[i].Contains("."))
                    arquivos[i] = arquivos[i] + ".xml";

                Log.WriteLine("ARQUIVO(" + (i + 1) + "):" + arquivos[i]);
            }
            return arquivos;
        }


        /// <summary>
        /// Replaces mensagemRetorno with one E99 fragment, which LinxConsultarLoteRps places inside
        /// a MensagemRetorno element. The fragment is a registration conflict when
        /// inscricaoMunicipalArquivo is positive, a missing-file message when NumeroRps is empty,
        /// and an RPS-not-found message otherwise. The calls in this class always pass zero
        /// registrations, so they reach only the last two cases.
        /// </summary>
        private void retornoConsultarLoteErro(int inscricaoMunicipalArquivo, int inscricaoMunicipalPrestador, string NumeroRps, string arquivo, string diretorio, ref string mensagemRetorno)
        {

            // Cleared first, so a previous message is discarded rather than accumulated.
            mensagemRetorno = "";

            //Se inscrição municipal for maior que zero a inscrição existe no arquivo 
            //Porém a mesma não corresponde ao prestador
            if (inscricaoMunicipalArquivo > 0)
            {
                mensagemRetorno = mensagemRetorno + "<Codigo>E99</Codigo><Mensagem>Inscrição Municipal " + inscricaoMunicipalArquivo + " com o RPS de número " + NumeroRps + " encontrado, não corresponde a inscrição Municipal do Prestador: " + inscricaoMunicipalPrestador + "!</Mensagem><Correcao>Pesquise novamente esse RPS em um outro arquivo verificando a inscrição Municipal correta!</Correcao>";
            }
            else if (NumeroRps.Equals(""))
            {
                mensagemRetorno = mensagemRetorno + "<Codigo>E99</Codigo><Mensagem>O aquivo '" + arquivo + "', não foi encotrado no diretório (" + diretorio + ")!</Mensagem><Correcao>Pesquise novamente um arquivo que exista no diretório (" + diretorio + ").</Correcao>";
            }
            else
                mensagemRetorno = mensagemRetorno + "<Codigo>E99</Codigo><Mensagem>O RPS de número " + NumeroRps + ", não foi encontrado nos arquivos informados!</Mensagem><Correcao>Pesquise novamente esse RPS em outros arquivos!</Correcao>";
        }

        //-------------------------------------------------------------------
        // Retorno ConsultarLoteRps com sucesso
        //-------------------------------------------------------------------
        private string retornoConsultaLote(string numeroNfse, string codigoVer, string dataEmissao, string numeroRps)
        {
            /* DATA */
            dataEmissao = Convert.ToDateTime(dataEmissao).ToString("yyyy-MM-dd") + "T00:00:00";

            // dataEmissao was parsed by Convert.ToDateTime, which follows the current culture, and
            // rewritten as yyyy-MM-ddT00:00:00, dropping any time of day. That one value fills the
            // NFS-e date, the RPS date and Competencia. Serie U, Tipo 1, Status 0 and the zero
            // flags are fixed text, not values read from the file.
            return "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                   "<Situacao>4</Situacao>" +
                   "<ListaNfse>" +
                   "<CompNfse>" +
                   "<Nfse>" +
                   "<InfNfse>" +
                   "<Numero>" + numeroNfse + "</Numero>" +
                   "<CodigoVerificacao>" + codigoVer + "</CodigoVerificacao>" +
                   "<DataEmissao>" + dataEmissao + "</DataEmissao>" +
                   "<DeclaracaoPrestacaoServico>" +
                   "<InfDeclaracaoPrestacaoServico>" +
                   "<Rps>" +
                   "<IdentificacaoRps>" +
                   "<Numero>" + numeroRps + "</Numero>" +
                   "<Serie>U</Serie>" +
                   "<Tipo>1</Tipo>" +
                   "</IdentificacaoRps>" +
                   "<DataEmissao>" + dataEmissao + "</DataEmissao> <Status>0</Status>" +
                   "</Rps>" +
                   "<Competencia>" + dataEmissao + "</Competencia>" +
                   "<OptanteSimplesNacional>0</OptanteSimplesNacional>" +
                    "<IncentivoFiscal>0</IncentivoFiscal>" +
                   "</InfDeclaracaoPrestacaoServico>" +
                   "</DeclaracaoPrestacaoServico>" +
                   "</InfNfse>" +
                   "</Nfse>" +
                   "</CompNfse>" +
                   "</ListaNfse>" +
                   "</ConsultarLoteRpsResposta>";
        }
        #region Retorno nfce

        /// <summary>
        /// Returns the prefix plus the CNPJ. An empty CNPJ is only logged and still yields the bare
        /// prefix.
        /// </summary>
        private string DiretorioRetorno(string psPrestadorCnpj)
        {
            if (psPrestadorCnpj == "")
            {
                Log.WriteLine("ERRO: diretório padrão de retorno não encontrado: " + DIR_RETORNO + "<cnpj do prestador>.");
            }

            return DIR_RETORNO + psPrestadorCnpj;
        }

        /// <summary>
        /// Joins serie and number with a dot and fits the result to 12 characters. Serie U and
        /// number 45 give 'U.45' followed by eight spaces.
        /// </summary>
        private string IdSistemaLegado(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            return alfa(pInfDecPresServ.Rps.IdentificacaoRps.Serie + "." + pInfDecPresServ.Rps.IdentificacaoRps.Numero, 12);
        }

        /// <summary>
        /// Returns one letter. ExigibilidadeISS 3 is checked first and gives 'I'. Otherwise a
        /// withheld ISS gives 'R' when the service municipality equals the given provider code and
        /// 'N' when it differs. Every other case gives 'T'.
        /// </summary>
        private string SituacaoNotaFiscal(tcInfDeclaracaoPrestacaoServico pInfDecPresServ, int piCodigoMunicipioPrestador)
        {
            if (pInfDecPresServ.Servico.ExigibilidadeISS == 3)
            {
                return "I";
            }

            if (pInfDecPresServ.Servico.IssRetido == 1)
            {
                if (pInfDecPresServ.Servico.CodigoMunicipio == piCodigoMunicipioPrestador)
                {
                    return "R";
                }
                else
                {
                    return "N";
                }
            }

            return "T";
        }
        /// <summary>
        /// Service value less both discounts, as an 11-digit valor field. 1000.00 minus 100.00 and
        /// 50.00 gives 00000085000.
        /// </summary>
        private string ValorServico(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            decimal val = pInfDecPresServ.Servico.Valores.ValorServicos - pInfDecPresServ.Servico.Valores.DescontoIncondicionado - pInfDecPresServ.Servico.Valores.DescontoCondicionado;

            return valor(val, "valor");
        }
        /// <summary>
        /// Computes the same figure as ValorServico, so the base equals the net service value.
        /// </summary>
        private string BaseCalculo(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            decimal val = pInfDecPresServ.Servico.Valores.ValorServicos - pInfDecPresServ.Servico.Valores.DescontoIncondicionado - pInfDecPresServ.Servico.Valores.DescontoCondicionado;

            return valor(val, "valor");
        }

        /// <summary>
        /// A taker whose address UF is exactly 'EX' gets 'PFNI' padded to 15 characters. This
        /// comparison is case-sensitive, and a null address counts as not foreign.
        /// </summary>
        private string CpfCnpjTomador(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            if (pInfDecPresServ.Tomador.Endereco?.Uf == "EX")
            {
                return alfa("PFNI", 15);
            }
            else
            {
                // Dots, slashes and hyphens are stripped, so '12.345.678/0001-99' becomes
                // '12345678000199' before it is fitted to 14 characters.
                string item = pInfDecPresServ.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                return alfa(item.Replace(".", "").Replace("/", "").Replace("-", ""), 14);
            }
        }

        /// <summary>
        /// Registration field as a zero-padded number. Null, blank, or any value containing ISENTO
        /// becomes all zeros, ten of them for tam 10. Otherwise the trimmed text goes through num.
        /// </summary>
        private string Inscricao(string psDado, int tam)
        {
            if (psDado == null)
                psDado = "";
            else
            {
                psDado = psDado.Trim();

                if (psDado.Contains("ISENTO"))
                    psDado = "";
            }
            return num(psDado, tam);
        }

        /// <summary>
        /// Caps the service description at 1000 characters. Shorter text is returned as it is.
        /// </summary>
        private string Discriminacao(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            if (pInfDecPresServ.Servico.Discriminacao.Length > 1000)
            {
                return pInfDecPresServ.Servico.Discriminacao.Substring(0, 1000);
            }
            else
            {
                return pInfDecPresServ.Servico.Discriminacao;
            }
        }

        /// <summary>
        /// Writes the whole batch: one header record 1, then, for each RPS in order, record 2,
        /// record 3 for the taker, record 4 for the service and one or more record 5 description
        /// lines. Every field passes through alfa, num, valor or data to keep each record's layout
        /// fixed. ListaRps must not be empty, and ComplementoRps is indexed by the same position j.
        /// </summary>
        private void Registro(StreamWriter txt, LinxEnviarLoteRpsEnvio envio)
        {
            Log.WriteLine("plugin_vlc LinxEnviarLoteRps " + VERSAO);
            string municipioTomador = "";

            // Both bounds start at the first RPS date and the loop widens them. This gives the
            // earliest and latest issue dates in the batch for the header.
            DateTime dtp_ini = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            DateTime dtp_fin = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;

            for (int i = 0; i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
            {
                if (dtp_ini.CompareTo(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao) > 0)
                    dtp_ini = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
                if (dtp_fin.CompareTo(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao) < 0)
                    dtp_fin = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            }

            // Header: literal 10006, the provider municipal registration in 10 digits, the lot
            // number in 6 digits, then the earliest and latest dates as ddMMyyyy.
            txt.WriteLine("10006" + num(envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal, 10) + num(envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote, 6) + data(dtp_ini) + data(dtp_fin));

            tcLoteRps lote = envio.EnviarLoteRpsEnvio.LoteRps;
            for (int j = 0; j < lote.ListaRps.Length; j++)
            {

                tcInfDeclaracaoPrestacaoServico s = lote.ListaRps[j].InfDeclaracaoPrestacaoServico;

                // The provider municipality comes from the lot complement. It decides local versus
                // external service in record 4 and whether the taker's municipal registration is
                // written in record 3.
                int prestadorCodigoMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int codigoMunicipioPrestacao = s.Servico.CodigoMunicipio;
                // Zero when the taker or its address is missing. The taker's registration is then
                // written only if the provider code is also zero.
                int municipioTomadorServico = s.Tomador?.Endereco?.CodigoMunicipio ?? 0;

                tcValoresDeclaracaoServico valores = s.Servico.Valores;
                tcIdentificacaoRps id = s.Rps.IdentificacaoRps;

                string itemListaServico = s.Servico.ItemListaServico;

                // Record 2: literal '2RPS' followed by two spaces, the RPS number in 12 digits,
                // and its issue date.
                txt.WriteLine("2RPS  " + num(id.Numero, 12) + data(s.Rps.DataEmissao));

                string endereco_num = "";
                string tomadorCpfCnpj = "";
                string tomadorInscricao = "";
                string inscricaoEstadual = "";
                string tomadorRazaoSocial = "";
                string tomadorEmail = "";
                string tomadorTelefone = "";
                string logradouro = "";
                string logradouro_compl = "";
                string logradouro_bairro = "";
                string logradouro_uf = "";
                string logradouro_CEP = "";
                // Declared outside the loop, so it is reset here. Without the reset, an RPS with
                // no matching complement would inherit the previous RPS's municipality name.
                municipioTomador = "";
                int tomadorCodigoMunicipio = 0;

                int LogradouroCodMunicipio = 0;
                // 'S' when the taker's UF is EX in any letter case, otherwise 'N', including when
                // there is no taker or no address. It is the last character of record 3.
                string IndicadorImportacaoExportacao = ("EX".Equals(s.Tomador?.Endereco?.Uf, StringComparison.OrdinalIgnoreCase)) ? "S" : "N";

                // Without a taker, every record 3 field stays empty and is written as spaces or
                // zeros. After the '3', the layout is: CPF/CNPJ 14, name 80, municipal and state
                // registrations 10 and 20, e-mail 60, phone 15, street 60, number 10, complement
                // 45, district 50, municipality name 40, UF 2, CEP 8 digits, then the
                // import/export flag.
                if (s.Tomador != null)
                {
                    if (s.Tomador.IdentificacaoTomador != null)
                    {
                        tomadorCpfCnpj = CpfCnpjTomador(s);
                        // The taker's municipal registration is written only when taker and
                        // provider are in the same municipality. Otherwise that field is zeros.
                        if (prestadorCodigoMunicipio == municipioTomadorServico)
                            tomadorInscricao = s.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomadorRazaoSocial = s.Tomador.RazaoSocial;
                    // Read by position j, so ComplementoRps needs an entry for each RPS that has a
                    // taker.
                    inscricaoEstadual = envio.ComplementoRps[j].InscricaoEstadualTomador;

                    if (s.Tomador.Contato != null)
                    {
                        tomadorEmail = s.Tomador.Contato.Email;
                        tomadorTelefone = s.Tomador.Contato.Telefone;
                    }

                    if (s.Tomador.Endereco != null)
                    {
                        logradouro = s.Tomador.Endereco.Endereco;
                        logradouro_compl = s.Tomador.Endereco.Complemento;
                        logradouro_bairro = s.Tomador.Endereco.Bairro;
                        logradouro_uf = s.Tomador.Endereco.Uf;
                        logradouro_CEP = s.Tomador.Endereco.Cep;

                        // A missing, blank or '0' street number is written as S/N.
                        if (s.Tomador.Endereco.Numero == null || s.Tomador.Endereco.Numero.Trim().Equals("") || s.Tomador.Endereco.Numero.Trim().Equals("0"))
                            endereco_num = "S/N";
                        else
                            endereco_num = s.Tomador.Endereco.Numero;

                        tomadorCodigoMunicipio = s.Tomador.Endereco.CodigoMunicipio;
                    }

                    // The municipality name comes from the complement whose serie, number and type
                    // all match this RPS. If several match, the last one wins, and if none match,
                    // the name is left blank.
                    for (int z = 0; z < envio.ComplementoRps.Length; z++)
                    {
                        tcIdentificacaoRps idComplemento = envio.ComplementoRps[z].IdentificacaoRps;
                        if (idComplemento.Numero.Equals(id.Numero) && idComplemento.Serie.Equals(id.Serie) && idComplemento.Tipo.Equals(id.Tipo))
                            municipioTomador = envio.ComplementoRps[z].NomeMunicipioTomador;
                    }
                }

                //Registro 3 - Tomador do Serviço
                txt.WriteLine("3" +
                              alfa(tomadorCpfCnpj, 14) +
                              alfa(tomadorRazaoSocial, 80) +
                              Inscricao(tomadorInscricao, 10) +
                              Inscricao(inscricaoEstadual, 20) +
                              alfa(tomadorEmail, 60) +
                              alfa(tomadorTelefone, 15) +
                              alfa(logradouro, 60) +
                              alfa(endereco_num, 10) +
                              alfa(logradouro_compl, 45) +
                              alfa(logradouro_bairro, 50) +
                              alfa(municipioTomador, 40) +
                              alfa(logradouro_uf, 2) +
                              num(logradouro_CEP, 8) + IndicadorImportacaoExportacao);

                //Registro 4 - Serviço prestado

                string exigibilidadeISS = "";
                // 'R' when IssRetido is 1, otherwise 'A'.
                string issRetido = (s.Servico.IssRetido == 1) ? "R" : "A";

                // Maps ExigibilidadeISS to the one-digit record 4 code: 2 and 3 give 6, 5 gives 9,
                // 6 gives 2 and 7 gives 3. 1 and 4 give 1 for a local service and 7 otherwise. Any
                // other value leaves the code empty, which num pads to '0'.
                switch (s.Servico.ExigibilidadeISS)
                {
                    case 2:
                        exigibilidadeISS = "6";
                        break;
                    case 3:
                        exigibilidadeISS = "6";
                        break;
                    case 1:
                    case 4:
                        if (prestadorCodigoMunicipio == codigoMunicipioPrestacao)
                            exigibilidadeISS = "1";
                        else
                            exigibilidadeISS = "7";
                        break;
                    case 5:
                        exigibilidadeISS = "9";
                        break;
                    case 6:
                        exigibilidadeISS = "2";
                        break;
                    case 7:
                        exigibilidadeISS = "3";
                        break;
                }

                string logradouroUF_local = "";
                // A local service uses the provider's UF and municipality. Otherwise the taker's UF
                // and municipality are used.
                if (prestadorCodigoMunicipio == codigoMunicipioPrestacao)
                {
                    logradouroUF_local = envio.ComplementoLote.DadosPrestador.Endereco.Uf;
                    LogradouroCodMunicipio = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                }
                else
                {
                    logradouroUF_local = logradouro_uf;
                    LogradouroCodMunicipio = tomadorCodigoMunicipio;
                }

                // Simples Nacional overrides every mapped code and forces 5.
                if (s.OptanteSimplesNacional == 1)
                    exigibilidadeISS = "5";

                // Record 4: CNAE in 7 digits, UF 2, municipality code 7, the withholding flag and
                // the exigibility digit. Then come 11-digit amounts: net service value,
                // deductions, and the net value again as the base. A 4-digit rate follows, then
                // ISS, COFINS, CSLL, INSS, IR, PIS and other withholdings, and finally the service
                // list item in 5 characters. num keeps any dot in the item, so '14.01' is written
                // as it is.
                txt.WriteLine("4" +
                              num(s.Servico.CodigoCnae, 7) +
                              alfa(logradouroUF_local, 2) +
                              num(LogradouroCodMunicipio, 7) +
                              alfa(issRetido, 1) +
                              num(exigibilidadeISS, 1) +
                              ValorServico(s) +
                              valor(valores.ValorDeducoes, "valor") +
                              ValorServico(s) +
                              valor(valores.Aliquota, "aliquota") +
                              valor(valores.ValorIss, "valor") +
                              valor(valores.ValorCofins, "valor") +
                              valor(valores.ValorCsll, "valor") +
                              valor(valores.ValorInss, "valor") +
                              valor(valores.ValorIr, "valor") +
                              valor(valores.ValorPis, "valor") +
                              valor(valores.OutrasRetencoes, "valor") + num(itemListaServico, 5));

                //Registro 5 - Discriminação
                string tb = s.Servico.Discriminacao;

                // descrição do serviço maior que 80 caracteres
                if (tb.Length > 80)
                {
                    // quantidade de linhas necessárias
                    var totalLinhas = tb.Length / 80;

                    // Counts the 80-character chunks: 200 characters give totalLinhas 2 and three
                    // lines of 80, 80 and 40. The cap at 19 limits output to 20 lines. The last
                    // line takes all remaining text and alfa cuts it to 80, so text past 1600
                    // characters is not written.
                    if (totalLinhas >= 20)
                        totalLinhas = 19;

                    // contador do indice da discrisão
                    for (int l = 0; l <= totalLinhas; l++)
                    {
                        var texto = "";
                        // The final pass takes the tail. When the length is an exact multiple of
                        // 80, such as 160, that tail is empty and a line of 80 spaces is written.
                        if (l == totalLinhas)
                            texto = tb.Substring(l * 80);
                        else
                            texto = tb.Substring(l * 80, 80);

                        // alfa trims each chunk before padding, so spaces at a chunk's edges are
                        // dropped and the chunk is padded back to 80.
                        txt.WriteLine("5" + alfa(texto, 80));
                    }
                }
                else
                    txt.WriteLine("5" + alfa(s.Servico.Discriminacao, 80));

            }
        }

        #endregion Retorno nfce

        /// <summary>
        /// Splits a 'serie.numero' protocol at its first dot and trims both parts, so ' U . 123'
        /// gives serie 'U' and numero '123'. Without a dot it only logs and leaves both refs
        /// unchanged. With the dot first, serie gets the first three characters trimmed, dot
        /// included, numero is untouched, and a protocol shorter than three characters throws.
        /// </summary>
        public static void ExtraiSerieNumRpsProtocolo(string protocolo, ref string numero, ref string serie)
        {
            int PosicaoPonto = protocolo.IndexOf(".");

            if (PosicaoPonto < 0)
            {
                Log.WriteLine("ERRO: Protocolo nao esta no formato correto: <serieRPS>.<numeroRPS>!");
            }
            else
            {
                if (PosicaoPonto > 0)
                {
                    serie = protocolo.Substring(0, PosicaoPonto);
                    // The length argument covers everything after the dot, because serie has
                    // exactly PosicaoPonto characters before trimming.
                    numero = protocolo.Substring(PosicaoPonto + 1, protocolo.Length - serie.Length - 1);

                    serie = serie.Trim();
                    numero = numero.Trim();
                }
                else
                {
                    serie = protocolo.Substring(0, 3).Trim();
                }
            }
        }

        /// <summary>
        /// '0' gives 'nao'. Any other text, including an empty string, gives 'sim'.
        /// </summary>
        private static string RetornoSimNao(string psDado)
        {
            if (psDado == "0")
            {
                return "nao";
            }
            else
            {
                return "sim";
            }
        }

        /// <summary>
        /// Reads a fixed-width record string into a Nota. It takes the NFS-e number from positions
        /// 1 to 12 and the day from positions 37 and 38, appended to psAnoMes, along with the RPS
        /// serie and number passed in. The authentication code, time and competence get fixed or
        /// copied values, and the remaining fields are only written to the log.
        /// </summary>
        private static Nota preencheDadosNota(string registro2, string psAnoMes, string serieRps, string numeroRps)
        {
            Nota nota = new Nota();

            // Parsing as Int64 drops leading zeros, so '000000001234' becomes '1234'. A blank or
            // non-numeric slice throws FormatException.
            nota.numeroNFSe = Convert.ToInt64(registro2.Substring(1, 12).Trim()).ToString();
            nota.codigoAutenticidade = "0";
            // psAnoMes carries year and month as YYYYMM, and the two-digit day completes an
            // eight-character date.
            nota.dataEmissao = psAnoMes + registro2.Substring(37, 2);
            nota.horaEmissao = "000000";
            nota.competencia = nota.dataEmissao;
            nota.numeroRps = numeroRps;
            nota.serieRps = serieRps;

            // The record must be at least 113 characters long, because the last flag is read at
            // position 112. A shorter record throws ArgumentOutOfRangeException.
            Log.WriteLine("Dados NFS-e: "
                + "Cod.Serviço: " + registro2.Substring(26, 7)
                + "; Aliquota: " + registro2.Substring(33, 3)
                + "; Situação: " + registro2.Substring(36, 1)
                + "; Valor: " + registro2.Substring(39, 15)
                + "; Base: " + registro2.Substring(54, 15)
                + "; Valor Imposto: " + registro2.Substring(69, 15)
                + "; Tomador: " + registro2.Substring(84, 15)
                + "; CCM(IM): " + registro2.Substring(99, 8)
                + "; INSS: " + RetornoSimNao(registro2.Substring(107, 1))
                + "; PIS: " + RetornoSimNao(registro2.Substring(108, 1))
                + "; COFINS: " + RetornoSimNao(registro2.Substring(109, 1))
                + "; IR: " + RetornoSimNao(registro2.Substring(110, 1))
                + "; Contribuição Social: " + RetornoSimNao(registro2.Substring(111, 1))
                + "; Parcelamento: " + RetornoSimNao(registro2.Substring(112, 1))
                + ".");

            return nota;
        }

        #endregion Funcoes Auxiliares

        /// <summary>
        /// Plain holder for values read from a record. Every field starts as an empty string, not
        /// null.
        /// </summary>
        private class Nota
        {
            public string numeroNFSe = "";
            public string numeroRps = "";
            public string serieRps = "";
            public string dataEmissao = "";
            public string horaEmissao = "";
            public string codigoAutenticidade = "";
            public string competencia = "";
        }
    }
}
