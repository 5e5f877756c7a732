/*
 * Turns the bridge run options, captured frames and an optional pending calibration into one JSON
 * batch, then sends it with a blocking HTTP POST. BridgeRunOptions holds the station, ECG and
 * treadmill settings that both the payload builder and the callers read. MontarPayloadJson builds
 * the JSON text by hand and EnviarLoteLan posts it. EnviarLoteLan returns the server's response
 * body and the measured round-trip time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Minedor.WelreTec.ErgoPC13
{
    internal class BridgeRunOptions
    {
        public string ServidorUrl;
        public string EstacaoId;
        public string EcgModo;
        public string EcgCom;
        public string EsteiraModelo;
        public string EsteiraCom;
        public int DeviceIndex;
        public bool SemCalibracao;
        public bool Simular;
        public double FcSim;
        public double StSim;
        public double DuracaoSeg;
        public string Token;
        public string BridgeKey;
        public bool IgnorarTravaErgoPC;
        public bool AutoUpdateLan;
        public string PendingUpdateStagingPath;
        public string PendingUpdateTargetVersion;

        public BridgeRunOptions()
        {
            // Auto-update is on unless the caller turns it off after construction.
            AutoUpdateLan = true;
        }

        public bool EhSerial
        {
            // Compares the normalized mode, so the raw EcgModo text need not match in case or
            // spelling.
            get { return ErgoPCConstants.NormalizeEcgModo(EcgModo).StartsWith("SERIAL", StringComparison.OrdinalIgnoreCase); }
        }

        public bool EhSomenteErgometro
        {
            get { return ErgoPCConstants.NormalizeEcgModo(EcgModo) == "SOMENTE_ERGOMETRO"; }
        }
    }

    /// <summary>
    /// Cliente e protocolo de Rede LAN do WelreTec ErgoPC 13.
    /// Inclui montagem do JSON de lote e POST bloqueante.
    /// </summary>
    internal static class BridgeNetworkClient
    {
        public static string MontarPayloadJson(BridgeRunOptions opt, string serialUsb, string rawFramesZ64, ResultadoCalibracao1mV calPendente)
        {
            // Passes null telemetry, so the payload has no esteira_telemetria key.
            return MontarPayloadJson(opt, serialUsb, rawFramesZ64, calPendente, null);
        }

        public static string MontarPayloadJson(BridgeRunOptions opt, string serialUsb, string rawFramesZ64, ResultadoCalibracao1mV calPendente, string esteiraTelemetriaJson)
        {
            string ecgModo = ErgoPCConstants.NormalizeEcgModo(opt.EcgModo);
            string comEcg = ErgoPCConstants.NormalizePortaCom(opt.EcgCom);
            string comEsteira = ErgoPCConstants.NormalizePortaCom(opt.EsteiraCom);
            
            // SOMENTE_ERGOMETRO wins over the serial test. A normalized mode starting with SERIAL
            // gives SERIAL_14B_300HZ, and any other mode gives USB_20B_600HZ.
            string formatoQuadro = opt.EhSomenteErgometro ? "SOMENTE_ERGOMETRO" : (opt.EhSerial ? "SERIAL_14B_300HZ" : "USB_20B_600HZ");

            StringBuilder payload = new StringBuilder(1024);
            payload.Append("{");
            payload.AppendFormat("\"estacao_id\":{0},", MiniJsonHelper.Q(opt.EstacaoId));
            payload.AppendFormat("\"versao_agente\":{0},", MiniJsonHelper.Q(ErgoPCConstants.VersaoPacote));
            payload.AppendFormat("\"auto_update_ativo\":{0},", MiniJsonHelper.B(opt.AutoUpdateLan));
            payload.AppendFormat("\"ecg_modo\":{0},", MiniJsonHelper.Q(ecgModo));
            // An empty or missing port is written as JSON null, not as an empty string.
            payload.AppendFormat("\"ecg_porta_com\":{0},", string.IsNullOrEmpty(comEcg) ? "null" : MiniJsonHelper.Q(comEcg));
            payload.AppendFormat("\"versao_eletro\":{0},", MiniJsonHelper.Q(ecgModo));
            payload.AppendFormat("\"formato_quadro\":{0},", MiniJsonHelper.Q(formatoQuadro));
            payload.AppendFormat("\"esteira_modelo\":{0},", MiniJsonHelper.Q(ErgoPCConstants.NormalizeEsteiraModelo(opt.EsteiraModelo)));
            payload.AppendFormat("\"esteira_porta_com\":{0},", string.IsNullOrEmpty(comEsteira) ? "null" : MiniJsonHelper.Q(comEsteira));
            payload.AppendFormat("\"serial_usb\":{0},", MiniJsonHelper.Q(serialUsb ?? ""));
            // The last fixed field has no trailing comma. Each optional section below starts with
            // its own comma, so the object stays valid whichever sections appear.
            payload.AppendFormat("\"raw_frames_z64\":{0}", MiniJsonHelper.Q(rawFramesZ64));

            if (!string.IsNullOrEmpty(esteiraTelemetriaJson))
            {
                // The telemetry text is inserted as is, without quoting, so the caller must pass a
                // complete JSON value.
                payload.AppendFormat(",\"esteira_telemetria\":{0}", esteiraTelemetriaJson);
            }

            // The map is written only when the calibration and its dictionary exist and hold at
            // least one entry. Keys are quoted and values are bare integers.
            if (calPendente != null && calPendente.OffsetsDc != null && calPendente.OffsetsDc.Count > 0)
            {
                payload.Append(",\"offsets_dc\":{");
                int off = 0;
                foreach (KeyValuePair<string, int> par in calPendente.OffsetsDc)
                {
                    // The counter puts a comma before every entry but the first, giving for
                    // example {"a":1,"b":2}.
                    if (off > 0) payload.Append(",");
                    payload.AppendFormat("{0}:{1}", MiniJsonHelper.Q(par.Key), par.Value);
                    off++;
                }
                payload.Append("}");
            }

            if (calPendente != null && calPendente.Deltas1mV != null && calPendente.Deltas1mV.Count > 0)
            {
                payload.Append(",\"deltas_1mv\":{");
                int off = 0;
                foreach (KeyValuePair<string, int> par in calPendente.Deltas1mV)
                {
                    if (off > 0) payload.Append(",");
                    payload.AppendFormat("{0}:{1}", MiniJsonHelper.Q(par.Key), par.Value);
                    off++;
                }
                payload.Append("}");
            }

            payload.Append("}");
            return payload.ToString();
        }

        /// <summary>
        /// Blocks for the whole exchange. A failed connection, a timeout or an error status throws
        /// out of GetResponse, so rttMs is set only on success.
        /// </summary>
        public static string EnviarLoteLan(string endpointUrl, string jsonBody, string token, string bridgeKey, out double rttMs)
        {
            ErgoPCConstants.ConfigureTlsSecurity();
            byte[] payloadBytes = Encoding.UTF8.GetBytes(jsonBody);
            
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpointUrl);
            // The request skips any system proxy and goes straight to the endpoint.
            req.Proxy = null;
            req.Method = "POST";
            req.ContentType = "application/json";
            req.KeepAlive = true;
            // The length comes from the UTF-8 byte count, not the string length, so multi-byte
            // characters are counted correctly.
            req.ContentLength = payloadBytes.Length;
            // Three-second limits apply both to getting the response and to each read or write on
            // the streams.
            req.Timeout = 3000;
            req.ReadWriteTimeout = 3000;
            
            try
            {
                // Sends the body without waiting for a 100-Continue reply and disables Nagle
                // buffering. If these settings fail, the error is swallowed and the request goes
                // on with the defaults.
                req.ServicePoint.Expect100Continue = false;
                req.ServicePoint.UseNagleAlgorithm = false;
            }
            catch { }

            req.Headers["X-Minedor-Bridge"] = "1";
            // Optional headers are added only when their value is non-empty.
            if (!string.IsNullOrEmpty(token)) req.Headers["X-Session-Token"] = token;
            if (!string.IsNullOrEmpty(bridgeKey)) req.Headers["X-Minedor-Bridge-Key"] = bridgeKey;
            
            // Timing starts before the body upload and stops after the response is fully read, so
            // rttMs covers upload, server handling and download, rounded to two decimals.
            System.Diagnostics.Stopwatch httpSw = System.Diagnostics.Stopwatch.StartNew();
            using (Stream rs = req.GetRequestStream())
            {
                rs.Write(payloadBytes, 0, payloadBytes.Length);
            }
            
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader rsp = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string json = rsp.ReadToEnd();
                httpSw.Stop();
                rttMs = Math.Round(httpSw.Elapsed.TotalMilliseconds, 2);
                return json;
            }
        }
    }
}
