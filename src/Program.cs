/*
 * Reads length-prefixed JSON requests from standard input, dispatches each on its type field, and
 * writes one length-prefixed JSON reply per request to standard output until Read yields null.
 * Certificate work goes to Certificate; CONVERT_DOC_2_PDF downloads a document, converts it with
 * PdfConverter and uploads the PDF. A request's nonce is copied into its reply so the caller can
 * pair them. Logs go to a file beside the executable and to standard error, which keeps standard
 * output for replies.
 */
using System;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using NLog;

namespace NativeHost.Signer
{
    class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        static void Main(string[] args)
        {
            var prg = new Program();
            prg.Execute(args);
        }

        /// <summary>
        /// Requests are handled one at a time, so a blocking one (the picker dialog or a
        /// conversion) delays every later request.
        /// </summary>
        void Execute(string[] args)
        {
            InitLogging();

            logger.Debug("Iniciando, argumentos:{0}", args);
            JObject msgRequest;
            while ((msgRequest = Read()) != null)
            {
                JObject jMsgResponse = ProcessMessage(msgRequest);
                Write(jMsgResponse);
            }
        }

        /// <summary>
        /// The console target writes to stderr and takes Warn to Fatal; the file takes Debug only,
        /// so Info messages match no rule.
        /// </summary>
        void InitLogging()
        {
            var config = new NLog.Config.LoggingConfiguration();
            var basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var logfile = new NLog.Targets.FileTarget("logfile") { FileName = basePath + @"\hostsigner-log.txt" };
            var logconsole = new NLog.Targets.ConsoleTarget("logconsole") { Error = true };
            // Rules for mapping loggers to targets            
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, logconsole);
            config.AddRule(LogLevel.Debug, LogLevel.Debug, logfile);

            // Apply config           
            LogManager.Configuration = config;
        }

        /// <summary>
        /// Always returns a reply: an unknown type echoes its own name in result, and a missing
        /// type gives "Type == null". LIST and SIGN replace msg with Certificate's object.
        /// </summary>
        public JObject ProcessMessage(JObject data)
        {
            var type = data["type"];
            var msg = new JObject();
            if (type == null)
            {
                logger.Debug("Type==null, data: {0}", data.ToString(Formatting.None));
                msg["result"] = "Type == null";
                return msg;
            }
            var messageName = (string)type;
            logger.Debug("Message: {0}", messageName);

            switch (messageName)
            {
                case "ECHO":
                    msg["text"] = "ok";
                    msg["result"] = "ok";
                    break;
                case "LIST":
                    msg = Certificate.List();
                    break;
                case "CERT":
                    var jCert = Certificate.Select();
                    if (jCert == null)
                    {
                        msg["result"] = "Certificado não selecionado.";
                        break;
                    }
                    msg["thumbPrint"] = jCert["thumbPrint"];
                    msg["certData"] = jCert["publicKey"];
                    msg["result"] = "ok";
                    break;
                case "CONVERT_DOC_2_PDF":
                    // All five fields must be present; they are read outside the try below.
                    var empresa = data["empresa"].ToString();
                    var idCorresp = data["idCorresp"].ToString();
                    var usuario = data["usuario"].ToString();
                    var serverCtx = data["origin"].ToString();
                    var downloadUrl = data["fileName"].ToString();
                    // Fixed name, so each conversion overwrites the previous download.
                    var destFile = Path.GetTempPath() + @"assinatura.docx";
                    logger.Debug("Iniciando o download do Documento, para conversão...");
                    var handler = new HttpClientHandler();
                    // Runs the async work on the thread pool and blocks on it, so ProcessMessage
                    // returns only after the download, conversion and upload finish; the lambda
                    // fills msg.
                    Task.Run(async () =>
                    {
                        using (HttpClient client = new HttpClient(handler, false))
                        {
                            try
                            {
                                logger.Debug("Iniciando download, arquivo: {0}", downloadUrl);
                                var response = await client.GetAsync(downloadUrl);
                                response.EnsureSuccessStatusCode();
                                logger.Debug("Requisição concluída, transformando stream...");

                                var arrayBytes = response.Content.ReadAsByteArrayAsync().Result;

                                File.WriteAllBytes(destFile, arrayBytes);
                                logger.Debug("Download realizado, arquivo: {0}", destFile);
                                if (!File.Exists(destFile))
                                {
                                    logger.Error("Arquivo '{0}', não foi encontrado", destFile);
                                    msg["response"] = "Arquivo para conversão não foi encontrado.";
                                    msg["result"] = "error";
                                    return;
                                }

                                logger.Debug("Convertendo DOCX para PDF/A...");
                                // The name pattern converted-yyyyMMddHHmmss.pdf keeps runs at
                                // least a second apart from overwriting each other.
                                string arqPDF = "converted-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
                                var pdfOut = Path.GetTempPath() + arqPDF;
                                PdfConverter.Convert(destFile, pdfOut, WdSaveFormat.wdFormatPDF);
                                var arrPDF = File.ReadAllBytes(pdfOut);
                                logger.Debug("Documento PDF/A convertido, retornando...");
                                // The upload target is built from the request's origin field.
                                string urlPost = $"{serverCtx}/api/assinaturas/{empresa}/{idCorresp}";
                                var content = new MultipartFormDataContent();
                                content.Add(new StringContent(usuario), "usuario");
                                content.Add(new ByteArrayContent(arrPDF, 0, arrPDF.Length), "files", arqPDF);
                                logger.Debug("Enviando o documento convertido, URL:{0}", urlPost);
                                var responsePost = await client.PostAsync(urlPost, content);
                                responsePost.EnsureSuccessStatusCode();
                                var responseBody = responsePost.Content.ReadAsStringAsync().Result;
                                msg["pdfConverted"] = responseBody;
                                msg["result"] = "ok";
                            }
                            catch (Exception e)
                            {
                                // Any download, conversion or upload failure becomes result
                                // "error" with the exception text in response.
                                logger.Error("Erro baixando/enviando arquivos:{0}", e.ToString());
                                msg["response"] = e.ToString();
                                msg["result"] = "error";
                            }
                        }
                    }).Wait();
                    break;
                case "SIGN":
                    string cert = (string)data["cert"];
                    string hash = (string)data["hash"];
                    msg = Certificate.Sign(cert, hash);
                    break;
                case "VERSION":
                    msg["extension"] = "NativeHostSigner";
                    msg["version"] = Assembly.GetEntryAssembly().GetName().Version.ToString();
                    msg["result"] = "ok";
                    break;
                default:
                    msg["result"] = messageName;
                    break;
            }

            // Runs after the switch, so error replies echo the nonce too.
            if (data["nonce"] != null)
            {
                msg["nonce"] = data["nonce"];
            }

            return msg;
        }

        /// <summary>
        /// One frame is a 4-byte length in machine byte order (BitConverter), then that many bytes
        /// of UTF-8 JSON; a 13-byte body has the prefix 0D 00 00 00. The body is read in a loop
        /// because a stream read may return fewer bytes than asked.
        /// </summary>
        public JObject Read()
        {
            var stdin = Console.OpenStandardInput();
            var buffer = new byte[4];
            stdin.Read(buffer, 0, 4);
            int length = BitConverter.ToInt32(buffer, 0);
            var inputBuffer = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                if ((n = stdin.Read(inputBuffer, read, length - read)) == 0) break;
            }

            JObject json = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(inputBuffer));
            return json;
        }

        /// <summary>
        /// Uses the framing Read expects, with the length least significant byte first: a 300-byte
        /// body gets 2C 01 00 00. The flush sends the frame at once.
        /// </summary>
        private void Write(JToken data)
        {
            if (data == null) return;
            byte[] bytes = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            var stdout = Console.OpenStandardOutput();
            stdout.WriteByte((byte) ((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte) ((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte) ((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte) ((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            stdout.Flush();
        }
    }
}
