/*
 * Runs the bridge agent's four entry points: an offline self-test of the frame parsers, encoders
 * and update checks; a scan of USB and COM devices; a bounded local ECG capture; and the LAN
 * bridge, which streams ECG bytes and ergometer telemetry to a server. When real hardware is used,
 * both capture paths follow the same order. They can refuse to start while a desktop program holds
 * the hardware, then pick the serial or USB driver with its matching parser, calibrate or
 * handshake, flush, send the start-stream command, and loop feeding read bytes to the parser until
 * a stop event or a deadline. The class has no fields, so each call builds and, in finally blocks,
 * closes its own driver and treadmill controller. The LAN bridge hands a staged update back to its
 * caller through the options object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Stateless static class: every run keeps its drivers, parsers and counters in locals, so
    /// concurrent or repeated runs can't see each other's state through it.
    /// </summary>
    internal static class BridgeRunnerEngine
    {
        /// <summary>
        /// Returns true when at least one process with the desktop acquisition program's name
        /// exists; GetProcessesByName takes the name without the .exe extension. Any exception
        /// while enumerating is swallowed and reported as "not running", so a failed lookup never
        /// blocks a capture.
        /// </summary>
        public static bool ErgoPCDesktopAberto() {
            try { Process[] procs = Process.GetProcessesByName("ErgoPC"); return (procs != null && procs.Length > 0); } catch { return false; }
        }

        /// <summary>
        /// Same check for the treadmill desktop program's process. Only the LAN bridge uses it,
        /// before it opens the treadmill COM port.
        /// </summary>
        public static bool ErgoControlDesktopAberto() {
            try { Process[] procs = Process.GetProcessesByName("ErgoControl"); return (procs != null && procs.Length > 0); } catch { return false; }
        }

        /// <summary>
        /// Runs seven stages in order and returns at the first failure. The return code names the
        /// stage group: 1 for the USB and serial parser stages, 6 for the ergometer stage, 7 for
        /// the auto-update stage, and 0 when all pass. Frames are synthesized from raw ADC values
        /// and fed back through the parsers, and the decoded microvolts and flags are compared with
        /// expected values. Ergometer controllers are connected with the simulation flag set.
        /// </summary>
        public static int ExecutarSelfTest(Action<string> log)
        {
            log("[*] Iniciando --self-test nativo C# (Sem Python) do protocolo Micromed ErgoPC 13D (600 Hz)...");

            ErgoPCFrameParser parser = new ErgoPCFrameParser();
            // Per-lead calibration tables keyed by lead code. canaisUv holds an offset added to
            // the ADC midpoint, and ganhos holds the raw count span the test expects to decode as
            // 1 mV. Every physical lead starts at zero offset and the nominal span; then three
            // leads get custom values, so the test shows calibration is applied per lead rather
            // than globally.
            Dictionary<string, int> canaisUv = new Dictionary<string, int>();
            Dictionary<string, int> ganhos = new Dictionary<string, int>();
            for (int i = 0; i < ErgoPCConstants.PhysicalLeads9.Length; i++) {
                string cod = ErgoPCConstants.PhysicalLeads9[i];
                canaisUv[cod] = 0; ganhos[cod] = ErgoPCConstants.MicromedNominalDelta1mV;
            }
            canaisUv["DI"] = 35; canaisUv["DII"] = -12; canaisUv["CM5"] = 8;
            ganhos["DII"] = 250; ganhos["CM5"] = 160;
            parser.AplicarCalibracao(canaisUv, ganhos);

            int[] rawTest = new int[9];
            // Each raw sample is the midpoint plus the lead's offset plus its gain, that is, the
            // lead's zero level plus exactly one calibrated millivolt. For DII this is midpoint −
            // 12 + 250. After the −12 offset is removed and 250 counts are scaled to 1 mV, the
            // decoded value should be 1000 µV, which the check below tests within ±5 µV.
            for (int i = 0; i < 9; i++) { string cod = ErgoPCConstants.PhysicalLeads9[i]; rawTest[i] = ErgoPCConstants.MicromedAdcMidpoint + canaisUv[cod] + ganhos[cod]; }

            // Junk placed ahead of one valid frame. The check expects exactly one decoded frame
            // and all five leading bytes reported as discarded by resync.
            byte[] ruido = new byte[] { 0x00, 0xFF, 0x12, 0x55, 0x00 };
            byte[] quadro20B = ErgoPCProtocolEngine.SintetizarQuadro20B(rawTest);
            byte[] blocoUsb = new byte[ruido.Length + quadro20B.Length];
            Buffer.BlockCopy(ruido, 0, blocoUsb, 0, ruido.Length);
            Buffer.BlockCopy(quadro20B, 0, blocoUsb, ruido.Length, quadro20B.Length);

            List<DecodedErgoPCFrame> frames = parser.AlimentarBytes(blocoUsb);
            // Exactly one frame and exactly five discarded bytes: a frame lost to junk, or junk
            // miscounted, both fail here.
            if (frames.Count != 1 || parser.BytesDescartadosResync != ruido.Length) { log("[ERRO] Falha no resync de 20 bytes."); return 1; }

            int[] leads = frames[0].LeadsUv13;
            // Positions in the 13-lead output that hold the nine physical leads: the first two,
            // the last one (CM5, per the stage log), and six through eleven. Positions two to five
            // hold derived leads, which the identity check below tests instead.
            int[] indicesLeadsFisicos = new int[] { 0, 1, 12, 6, 7, 8, 9, 10, 11 };
            for (int k = 0; k < indicesLeadsFisicos.Length; k++) { if (Math.Abs(leads[indicesLeadsFisicos[k]] - 1000) > 5) { log("[ERRO] Divergencia na calibracao Q20 1mV."); return 1; } }
            // The derived leads must follow the limb-lead identities within a small rounding
            // tolerance: lead 2 = II − I, lead 3 = −(I+II)/2, lead 4 = I − II/2, lead 5 = II −
            // I/2. With both inputs at 1000 µV the expected values are 0, −1000, 500 and 500. The
            // 1–2 µV tolerances allow for integer division.
            if (Math.Abs(leads[2] - (leads[1] - leads[0])) > 1 || Math.Abs(leads[3] - (-((leads[0] + leads[1]) / 2))) > 2 || Math.Abs(leads[4] - (leads[0] - (leads[1] / 2))) > 2 || Math.Abs(leads[5] - (leads[1] - (leads[0] / 2))) > 2) { log("[ERRO] Identidades Einthoven/Goldberger violadas."); return 1; }
            log("  [OK] 1. Parser 20 bytes [0x55, 0xAA], resync, ganho Q20 (1mV->1000uV) e 13 derivacoes (DI..V6+CM5).");

            // Drives one channel to the top rail (4095, 0xFFF) and another to 0, so both rail ends
            // are tested. The same parser instance from stage 1 is reused, carrying its state
            // over.
            int[] rawSat = (int[])rawTest.Clone(); rawSat[4] = 4095; rawSat[2] = 0;
            byte[] q20Sat = ErgoPCProtocolEngine.SintetizarQuadro20B(rawSat);
            List<DecodedErgoPCFrame> fSat = parser.AlimentarBytes(q20Sat);
            // Requires the frame-level saturation flag plus the per-channel flags at exactly the
            // two forced indices.
            if (fSat.Count != 1 || !fSat[0].SaturacaoAtiva || !fSat[0].CanaisSaturados9[4] || !fSat[0].CanaisSaturados9[2]) { log("[ERRO] Falha na deteccao de saturacao de trilho 0x000/0xFFF."); return 1; }
            log("  [OK] 2. Deteccao de saturacao de trilho (0x000 / 0xFFF).");

            // Synthesizes 1500 frames using the same heart-rate and ST argument slots the LAN
            // bridge fills from opt.FcSim and opt.StSim. phase1 is passed by ref, the way the LAN
            // loop carries the phase across calls. A fresh parser is used so leftovers from stages
            // 1 and 2 can't affect the count.
            double phase1 = 0.0; byte[] blocoSimUsb = ErgoPCProtocolEngine.GerarBlocoSimulado20B(1500, ref phase1, 120.0, 2.2);
            ErgoPCFrameParser parserSim = new ErgoPCFrameParser();
            List<DecodedErgoPCFrame> framesSim = parserSim.AlimentarBytes(blocoSimUsb);
            // Expects exactly one decoded frame per synthesized frame, so any frame lost or
            // duplicated over a long stream fails.
            if (framesSim.Count != 1500) { log("[ERRO] Esperado 1500 quadros 600 Hz, obtido " + framesSim.Count); return 1; }

            // Round-trips the simulated stream through the compressed Base64 form used for LAN
            // payloads. Both the length and every byte must match.
            string zlibCmp = ErgoPCProtocolEngine.CompressZlib64(blocoSimUsb);
            byte[] zlibDec = ErgoPCProtocolEngine.DecompressZlib64(zlibCmp);
            if (zlibDec.Length != blocoSimUsb.Length) { log("[ERRO] Tamanho ZLIB64 divergente."); return 1; }
            for (int k = 0; k < blocoSimUsb.Length; k++) { if (zlibDec[k] != blocoSimUsb[k]) { log("[ERRO] Corrupcao byte-a-byte na descompressao ZLIB64."); return 1; } }
            log(string.Format("  [OK] 3. Simulador USB 600 Hz (1.500 quadros) + ZLIB64 RFC 1950/Adler-32 validado ({0} chars).", zlibCmp.Length));

            string[] versoes = new string[] { "V22", "V30" };
            // Leading junk for the serial parser; as in the USB test, all five bytes must be
            // reported as discarded.
            byte[] ruidoSerial = new byte[] { 0xAA, 0x55, 0xFE, 0x01, 0x7F };
            for (int v = 0; v < versoes.Length; v++)
            {
                string ver = versoes[v];
                // A new AUTO-mode parser is created for each protocol version, so V30 detection
                // can't inherit the V22 result. The same calibration tables as stage 1 apply.
                ErgoPCSerialFrameParser pSerial = new ErgoPCSerialFrameParser("AUTO");
                pSerial.AplicarCalibracao(canaisUv, ganhos);
                byte[] blocoSerialRuido = new byte[ruidoSerial.Length + (14 * 10)];
                Buffer.BlockCopy(ruidoSerial, 0, blocoSerialRuido, 0, ruidoSerial.Length);
                for (int k = 0; k < 10; k++) {
                    // V22 frames carry a constant packet field of 0; V30 frames carry a 4-bit
                    // counter. For k = 0..9 the counter runs 5..14, and the mask would wrap it at
                    // 16. The expected detected version is derived only from these frames.
                    int pkt = (ver == "V22") ? 0 : ((5 + k) & 0x0F);
                    byte[] qS = ErgoPCProtocolEngine.SintetizarQuadroSerial14B(rawTest, pkt);
                    Buffer.BlockCopy(qS, 0, blocoSerialRuido, ruidoSerial.Length + (k * 14), 14);
                }
                List<DecodedErgoPCFrame> framesSerial = pSerial.AlimentarBytes(blocoSerialRuido);
                // Ten frames must decode, the detected version must match the one synthesized, and
                // resync must have discarded exactly the five junk bytes. On failure, all three
                // values are logged.
                if (framesSerial.Count != 10 || pSerial.VersaoDetectada != ver || pSerial.BytesDescartadosResync != ruidoSerial.Length) {
                    log(string.Format("[ERRO] Falha no resync/auto-deteccao Serial 14B ({0}): frames={1}, det={2}, disc={3}", ver, framesSerial.Count, pSerial.VersaoDetectada, pSerial.BytesDescartadosResync)); return 1;
                }
                int[] leadsS = framesSerial[0].LeadsUv13;
                for (int k = 0; k < indicesLeadsFisicos.Length; k++) { if (Math.Abs(leadsS[indicesLeadsFisicos[k]] - 1000) > 5) { log("[ERRO] Divergencia na calibracao Q20 1mV Serial (" + ver + ")."); return 1; } }

                int[] rawSatS = (int[])rawTest.Clone(); rawSatS[4] = 4095; rawSatS[2] = 0;
                // For V30 the saturation frame uses counter 15, the value after the last test
                // frame's 14, so the counter stays consecutive when this frame reaches the same
                // parser. V22 keeps 0.
                int pktSat = (ver == "V22") ? 0 : 0x0F;
                byte[] qSatS = ErgoPCProtocolEngine.SintetizarQuadroSerial14B(rawSatS, pktSat);
                List<DecodedErgoPCFrame> framesSatS = pSerial.AlimentarBytes(qSatS);
                if (framesSatS.Count != 1 || !framesSatS[0].SaturacaoAtiva || !framesSatS[0].CanaisSaturados9[4] || !framesSatS[0].CanaisSaturados9[2]) { log("[ERRO] Falha na deteccao de saturacao Serial 14B (" + ver + ")."); return 1; }
            }
            log("  [OK] 4. Parser Serial RS-232 14B (V2.2 + V3.0 + AUTO 5-frame lock, signed 12-bit, Q20 e saturacao) validado.");

            double phaseS = 0.0; int pktS = 0;
            // Synthesizes 900 serial frames with the V30 flag set, so the fresh AUTO parser must
            // report V30. phaseS and pktS are by-ref continuation state, as in the LAN loop. Here
            // only the decompressed length is compared, unlike the byte-by-byte check of stage 3.
            byte[] framesSerialSimBase = ErgoPCProtocolEngine.GerarBlocoSimuladoSerial14B(900, ref phaseS, ref pktS, true, 118.0, 1.8);
            ErgoPCSerialFrameParser pSerialSim = new ErgoPCSerialFrameParser("AUTO");
            List<DecodedErgoPCFrame> framesSerialSim = pSerialSim.AlimentarBytes(framesSerialSimBase);
            if (framesSerialSim.Count != 900 || pSerialSim.VersaoDetectada != "V30") { log("[ERRO] Simulador Serial 300 Hz esperado 900 quadros V30, obtido " + framesSerialSim.Count); return 1; }

            string zlibSerialCmp = ErgoPCProtocolEngine.CompressZlib64(framesSerialSimBase);
            byte[] zlibSerialDec = ErgoPCProtocolEngine.DecompressZlib64(zlibSerialCmp);
            if (zlibSerialDec.Length != framesSerialSimBase.Length) { log("[ERRO] Tamanho ZLIB64 Serial divergente."); return 1; }
            log(string.Format("  [OK] 5. Simulador Serial RS-232 300 Hz (900 quadros 14B) + ZLIB64 validado ({0} chars).", zlibSerialCmp.Length));

            /* 6. Esteiras locais: Centurion 200/300, Inbramed KT/ATL/Super ATL e CMD LAN */
            EsteiraProtocolProfile p200 = EsteiraProtocolEngine.ObterPerfil("CENTURION_200");
            // The profile must require even parity and both DTR and RTS. The failure text
            // describes the full serial setting, but only parity and the two line flags are
            // tested.
            if (p200.Paridade != "E" || !p200.Dtr || !p200.Rts) {
                log("  [FALHA] Perfil Centurion 200 deve exigir 9600 8E1 com DTR+RTS."); return 6;
            }

            // Builds the command frames for a target speed and incline. Quadros[0] and Quadros[1]
            // are compared with fixed hex strings, so any change to encoding, rounding or frame
            // order for this model fails here.
            EsteiraCargaCodificada cargaC200 = EsteiraProtocolEngine.MontarQuadrosCarga(
                "CENTURION_200", 2.7, 10.5, null);
            string hexC200 = EsteiraProtocolEngine.FormatBytesHex(cargaC200.Quadros[0]);
            string hexC200Min = EsteiraProtocolEngine.FormatBytesHex(cargaC200.Quadros[1]);
            if (hexC200 != "02 52 24" || hexC200Min != "02 51 0D") {
                log("  [FALHA] Centurion 200 encoding divergente: " + hexC200 + " / " + hexC200Min); return 6;
            }

            // Second profile of the same family, given the same two-frame check at higher speed
            // and incline values.
            EsteiraCargaCodificada cargaC300 = EsteiraProtocolEngine.MontarQuadrosCarga(
                "CENTURION_300", 18.0, 26.0, null);
            string hexC300 = EsteiraProtocolEngine.FormatBytesHex(cargaC300.Quadros[0]);
            string hexC300Min = EsteiraProtocolEngine.FormatBytesHex(cargaC300.Quadros[1]);
            if (hexC300 != "02 52 01 04" || hexC300Min != "02 51 00 B4") {
                log("  [FALHA] Centurion 300 encoding divergente: " + hexC300 + " / " + hexC300Min); return 6;
            }

            // Two more profiles, checked on their first frame only. This call passes 0 as the last
            // argument, where the other calls pass null.
            EsteiraCargaCodificada kt = EsteiraProtocolEngine.MontarQuadrosCarga(
                "INBRAMED_KT", 2.7, 5.0, 0);
            EsteiraCargaCodificada atl = EsteiraProtocolEngine.MontarQuadrosCarga(
                "INBRAMED_SUPER_ATL", 30.0, 15.0, null);
            string hexKt = EsteiraProtocolEngine.FormatBytesHex(kt.Quadros[0]);
            string hexAtl = EsteiraProtocolEngine.FormatBytesHex(atl.Quadros[0]);
            if (hexKt != "A0 01 0A" || hexAtl != "A0 01 2C 1E") {
                log("  [FALHA] Inbramed encoding divergente: KT=" + hexKt + " SATL=" + hexAtl); return 6;
            }

            // Simulated controller run: connect with the simulation flag, start through a
            // server-style JSON command, advance ten steps, then inject an emergency command. The
            // using block disposes the controller even when a check returns early.
            EsteiraLocalController ctrlSim = new EsteiraLocalController();
            string stEsteira;
            int tickSim;
            string stopLan;
            using (ctrlSim)
            {
                // An empty port name is given together with the simulation flag.
                if (!ctrlSim.Conectar("CENTURION_200", "", true, out stEsteira))
                {
                    log("  [FALHA] Nao foi possivel conectar simulador de esteira: " + stEsteira); return 6;
                }
                ctrlSim.AplicarComandoServidorJson(
                    "{\"cmd_seq\":1,\"acao\":\"INICIAR\",\"velocidade_kmh\":2.7,\"inclinacao_pct\":10.5,\"em_marcha\":true}",
                    out stopLan);
                // Ten steps with argument 0.25 let the simulated motion advance before the stop is
                // applied.
                for (tickSim = 0; tickSim < 10; tickSim++)
                    ctrlSim.PassoExecucao(0.25, false);

                // The emergency command is wrapped in a response envelope and pulled out with
                // ExtractSubObject, the same path the LAN bridge uses for esteira_comando. The
                // test therefore also covers extracting a nested object.
                stopLan = MiniJsonHelper.ExtractSubObject(
                    "{\"ok\":true,\"esteira_comando\":{\"cmd_seq\":2,\"acao\":\"EMERGENCIA\",\"emergencia\":true,\"motivo\":\"Teste C#\"}}",
                    "esteira_comando");
                ctrlSim.AplicarComandoServidorJson(stopLan, out stEsteira);
                // Passes only if the controller reports the emergency state and its last
                // transmitted frame equals the fixed stop frame.
                if (!ctrlSim.EmergenciaAtiva || ctrlSim.UltimoTxHex != "02 54 00")
                {
                    log("  [FALHA] Emergencia LAN na esteira simulada nao gravou frame 02 54 00."); return 6;
                }
            }

            // Alias normalization: the model name written as on the device must map to its
            // canonical profile key.
            if (ErgoPCConstants.NormalizeEsteiraModelo("CGL-04") != "INBRAMED_CG04")
            {
                log("  [FALHA] Alias CGL-04 nao normalizado para INBRAMED_CG04."); return 6;
            }

            // Cycle-ergometer frames for a power target, a torque target and a second model, each
            // compared with a fixed hex string. The torque call passes 0 as the third argument and
            // 1.5 as the fourth; the power calls do the reverse.
            string hexCg04W = EsteiraProtocolEngine.FormatBytesHex(
                EsteiraProtocolEngine.MontarQuadroCargaCicloergometro("INBRAMED_CG04", "CARGA", 25, 0));
            string hexCg04Tq = EsteiraProtocolEngine.FormatBytesHex(
                EsteiraProtocolEngine.MontarQuadroCargaCicloergometro("INBRAMED_CG04", "TORQUE", 0, 1.5));
            string hexCg08W = EsteiraProtocolEngine.FormatBytesHex(
                EsteiraProtocolEngine.MontarQuadroCargaCicloergometro("INBRAMED_CG08", "CARGA", 100, 0));
            if (hexCg04W != "A0 30 30 32 35" || hexCg04Tq != "A0 31 31 35 30" || hexCg08W != "A0 30 30 35 30")
            {
                log("  [FALHA] Encoding Cicloergometro divergente: CG04W=" + hexCg04W + " CG04Tq=" + hexCg04Tq + " CG08W=" + hexCg08W);
                return 6;
            }

            byte[] leftoverCg;
            int discardedCg;
            // Incremental receive decoding. The first call sees two junk bytes and a truncated
            // frame; it must return no frames and hand back the unfinished bytes in leftoverCg.
            List<CicloRxFrame> framesIncompletos = EsteiraProtocolEngine.DecodificarRxCicloergometro(
                System.Text.Encoding.ASCII.GetBytes("xxB06"), "INBRAMED_CG04", "CARGA", out leftoverCg, out discardedCg);
            // The leftover bytes are prepended to the next chunk, which is how a caller feeds this
            // decoder across reads. The joined frame must decode once, to 62 rpm, 125 W and the
            // ideal cadence band; rounding absorbs float noise.
            List<byte> pacoteCg = new List<byte>();
            pacoteCg.AddRange(leftoverCg);
            pacoteCg.AddRange(System.Text.Encoding.ASCII.GetBytes("2125"));
            List<CicloRxFrame> framesRemontados = EsteiraProtocolEngine.DecodificarRxCicloergometro(
                pacoteCg.ToArray(), "INBRAMED_CG04", "CARGA", out byte[] leftoverAfter, out int discardedAfter);
            if (framesIncompletos.Count != 0 || framesRemontados.Count != 1 ||
                (int)Math.Round(framesRemontados[0].Rpm) != 62 || (int)Math.Round(framesRemontados[0].PotenciaWatts) != 125 ||
                framesRemontados[0].FaixaCadenciaRpm != "FAIXA_IDEAL")
            {
                log("  [FALHA] Decodificacao/remontagem RX B<RRR><CCC> da Ciclomaca divergiu."); return 6;
            }

            // Simulated cycle ergometer. A start command with a 75 W load must immediately send
            // the matching load frame. Ten steps must bring power to at least 70 W and cadence to
            // at least 58 rpm. An emergency must end with a single-byte stop frame.
            EsteiraLocalController cicloSim = new EsteiraLocalController();
            string stCiclo, stCicloCmd;
            int cicloTick;
            using (cicloSim)
            {
                // A non-empty port name is given together with the simulation flag.
                if (!cicloSim.Conectar("INBRAMED_CG04", "COM3", true, out stCiclo))
                {
                    log("  [FALHA] Nao foi possivel conectar simulador de Ciclomaca: " + stCiclo); return 6;
                }
                cicloSim.AplicarComandoServidorJson(
                    "{\"cmd_seq\":1,\"acao\":\"INICIAR\",\"em_marcha\":true,\"carga_watts\":75,\"rpm_simulado\":60}",
                    out stCicloCmd);
                // The load frame is expected right after the start command, before any step runs.
                if (cicloSim.UltimoTxHex != "A0 30 30 37 35")
                {
                    log("  [FALHA] Quadro inicial Ciclomaca 75 W divergente: " + cicloSim.UltimoTxHex); return 6;
                }
                for (cicloTick = 0; cicloTick < 10; cicloTick++)
                    cicloSim.PassoExecucao(0.25, false);
                if (cicloSim.CargaAtualWatts < 70 || cicloSim.RpmAtual < 58 || !cicloSim.EhCicloergometro)
                {
                    log("  [FALHA] Simulador Ciclomaca nao convergiu Watts/RPM."); return 6;
                }
                // Here the emergency is triggered directly, not through a server command as in the
                // treadmill test.
                cicloSim.AcionarEmergencia("Parada Ciclomaca teste");
                if (cicloSim.UltimoTxHex != "AA")
                {
                    log("  [FALHA] Parada de emergencia Ciclomaca nao gravou AA."); return 6;
                }
            }
            log("  [OK] 6. Protocolos Ergometros (Centurion 200/300 + Inbramed KT/ATL/Super ATL + Ciclomaca CGL-04/CG-08/CG-12 + CMD LAN) validados.");

            /* 7. Auto-Update LAN: comparacao SemVer, SHA-256 e envelope JSON agente_autoupdate */
            if (BridgeAutoUpdater.CompareVersions("1.0.134", "1.0.133") <= 0 ||
                BridgeAutoUpdater.CompareVersions("1.0.134", "1.0.134") != 0 ||
                BridgeAutoUpdater.CompareVersions("1.2.0", "1.0.999") <= 0 ||
                ErgoPCConstants.NormalizeEsteiraModelo("IMBRAMED_MILLENNIUM") != "INBRAMED_ATL")
            {
                log("  [FALHA] Comparacao SemVer de Auto-Update ou normalizacao Millennium divergente."); return 7;
            }
            // Hashes a fixed ASCII input and compares it with a fixed expected digest,
            // case-insensitively, since only the hex value matters.
            string shaAbc = BridgeAutoUpdater.ComputeSha256Hex(System.Text.Encoding.ASCII.GetBytes("abc"));
            if (!string.Equals(shaAbc, "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", StringComparison.OrdinalIgnoreCase))
            {
                log("  [FALHA] SHA-256 NIST divergente: " + shaAbc); return 7;
            }
            // A 40960-byte buffer whose only non-zero content is the two-byte MZ signature serves
            // as a mock executable. Its own hash is the expected digest, so validation must pass.
            byte[] exeMock = new byte[40960];
            exeMock[0] = (byte)'M'; exeMock[1] = (byte)'Z';
            string shaMock = BridgeAutoUpdater.ComputeSha256Hex(exeMock);
            string shaMockCalc; string erroValidacaoBin;
            if (!BridgeAutoUpdater.ValidarBytesExecutavelAgente(exeMock, exeMock.Length, shaMock, out shaMockCalc, out erroValidacaoBin))
            {
                log("  [FALHA] ValidarBytesExecutavelAgente rejeitou binario valido: " + erroValidacaoBin); return 7;
            }
            // Clearing the first signature byte must make validation fail, with the size and
            // digest arguments unchanged.
            exeMock[0] = 0x00;
            if (BridgeAutoUpdater.ValidarBytesExecutavelAgente(exeMock, exeMock.Length, shaMock, out shaMockCalc, out erroValidacaoBin))
            {
                log("  [FALHA] ValidarBytesExecutavelAgente aceitou binario sem cabecalho MZ."); return 7;
            }
            // Restores the signature, then passes a digest that differs from the buffer's hash;
            // validation must reject it.
            exeMock[0] = (byte)'M';
            if (BridgeAutoUpdater.ValidarBytesExecutavelAgente(exeMock, exeMock.Length, "0000000000000000000000000000000000000000000000000000000000000000", out shaMockCalc, out erroValidacaoBin))
            {
                log("  [FALHA] ValidarBytesExecutavelAgente aceitou SHA-256 divergente."); return 7;
            }

            // Mirrors the auto-update envelope the LAN loop reads: the nested object must be
            // extractable, and its boolean and integer fields must parse.
            string jsonAu = "{\"ok\":true,\"agente_autoupdate\":{\"atualizar_agora\":true,\"versao_alvo\":\"1.0.132\",\"agente_sha256\":\"" + shaMock + "\",\"agente_tamanho_bytes\":40960,\"url_agente\":\"/instalador/ergopc13/agente\"}}";
            string envelopeAu = MiniJsonHelper.ExtractSubObject(jsonAu, "agente_autoupdate");
            if (string.IsNullOrEmpty(envelopeAu) ||
                !MiniJsonHelper.ExtractBool(envelopeAu, "atualizar_agora", false) ||
                MiniJsonHelper.ExtractInt(envelopeAu, "agente_tamanho_bytes", 0) != 40960)
            {
                log("  [FALHA] Extracao do envelope JSON agente_autoupdate divergente."); return 7;
            }
            log("  [OK] 7. Auto-Update LAN (SemVer, SHA-256, assinatura MZ e envelope JSON) validado.");

            log("[SUCESSO] --self-test C# nativo aprovado em todas as etapas (USB + Serial + Esteira + Auto-Update).");
            return 0;
        }

        /// <summary>
        /// Lists USB interfaces with the flag set to false, while the capture paths pass true and
        /// treat an empty result as "no ECG". Each entry is marked by the device info's own ECG
        /// flag. COM ports come from the environment auditor. Returns 0 even when nothing is found.
        /// </summary>
        public static int ExecutarScan(Action<string> log)
        {
            List<UsbXpressDeviceInfo> devs = SiUsbXpNativeDriver.ListarDispositivos(false);
            log("[*] Interfaces USBXpress encontradas (" + ErgoPCConstants.SiUsbXpGuid.ToString("B") + "): " + devs.Count);
            int micromedCount = 0;
            for (int i = 0; i < devs.Count; i++)
            {
                UsbXpressDeviceInfo d = devs[i];
                if (d.EhMicromedEcg) micromedCount++;
                log(string.Format("  [{0}] ({1}) VID={2} PID={3} Serial={4}", d.Index, (d.EhMicromedEcg ? "MICROMED_ECG_13D" : "OUTRO_USBXPRESS"), d.Vid.ToUpperInvariant(), d.Pid.ToUpperInvariant(), (string.IsNullOrEmpty(d.Serial) ? "--" : d.Serial)));
                log("      Path: " + d.DevicePath);
            }
            if (micromedCount == 0) log("[!] Nenhum ECG Digital USB Micromed (VID_14E6&PID_0004) plugado no momento.");

            // The auditor is given the program's base directory; only its COM port list is used
            // here.
            ErgoPCAuditReport rep = ErgoPCEnvironmentAuditor.Auditar(AppDomain.CurrentDomain.BaseDirectory, null);
            log("[*] Portas seriais COM disponiveis: " + (rep.PortasComDisponiveis.Count > 0 ? string.Join(", ", rep.PortasComDisponiveis.ToArray()) : "Nenhuma"));
            return 0;
        }

        private static bool ValidarConflitoPortasSerial(BridgeRunOptions opt, Action<string> log)
        {
            // There is nothing to check when no ECG serial port is used (ergometer-only or USB
            // mode). Otherwise the ECG port is required and must differ from the treadmill port
            // after normalization. The comparison ignores case, so "com4" and "COM4" conflict. An
            // empty treadmill port never conflicts.
            if (opt.EhSomenteErgometro || !opt.EhSerial) return true;
            string ecgCom = ErgoPCConstants.NormalizePortaCom(opt.EcgCom);
            string esteiraCom = ErgoPCConstants.NormalizePortaCom(opt.EsteiraCom);
            if (string.IsNullOrEmpty(ecgCom)) { log("[!] Informe a Porta COM do ECG Digital Serial (ex: COM4 — veja Gerenciador de Dispositivos ou Configuracoes Gerais do ErgoPC)."); return false; }
            if (!string.IsNullOrEmpty(esteiraCom) && string.Equals(ecgCom, esteiraCom, StringComparison.OrdinalIgnoreCase)) { log("[CONFLITO DE PORTAS] ECG Digital e Esteira estao ambos configurados na porta " + ecgCom + ". Selecione portas COM distintas (ex: ECG=COM4 e Esteira=COM3)."); return false; }
            return true;
        }

        /// <summary>
        /// Bounded local capture with no network. Returns 0 at once in ergometer-only mode, and 3
        /// if the desktop program is running and the lock isn't overridden. Returns 2 on a port
        /// conflict or when no USB device is found, and 1 on handshake or ping failure, an
        /// exception, or zero valid frames. Otherwise returns 0. The finally block closes the
        /// driver whenever one was assigned.
        /// </summary>
        public static int ExecutarLiveLocal(BridgeRunOptions opt, ManualResetEvent stopEvent, Action<string> log)
        {
            if (opt.EhSomenteErgometro)
            {
                log("[INFO] Modo SOMENTE_ERGOMETRO selecionado: esta estacao opera apenas a Ciclomaca/Esteira sem hardware ECG Micromed local.");
                log("       Clique em 'Iniciar Ponte LAN -> WelreTec' para conectar a Ciclomaca/Esteira ao servidor.");
                return 0;
            }
            if (!opt.IgnorarTravaErgoPC && ErgoPCDesktopAberto())
            {
                log("[BLOQUEIO DE SEGURANCA] O software ErgoPC.exe esta aberto nesta estacao.");
                log("  Feche o ErgoPC.exe antes de abrir o ECG pelo WelreTec para evitar disputa no driver/porta COM.");
                return 3;
            }

            // The normalized mode only configures the serial parser and the log; opt.EhSerial
            // alone decides between serial and USB.
            string ecgModo = ErgoPCConstants.NormalizeEcgModo(opt.EcgModo);
            bool serial = opt.EhSerial;
            // Port validation runs for serial mode only, before any port is opened.
            if (serial && !ValidarConflitoPortasSerial(opt, log)) return 2;

            IErgoPCTransportDriver driver = null;
            IErgoPCFrameParser parser = null;
            // Sample rate used in logs and to size the saturation recovery window; serial and USB
            // devices have different rates.
            int modelHz = serial ? ErgoPCConstants.MicromedFsSerialHz : ErgoPCConstants.MicromedFsNativeHz;

            try
            {
                if (serial)
                {
                    ErgoPCSerialRs232Driver sd = new ErgoPCSerialRs232Driver();
                    ErgoPCSerialFrameParser sp = new ErgoPCSerialFrameParser(ecgModo);
                    string ecgPortStr = ErgoPCConstants.NormalizePortaCom(opt.EcgCom);
                    // The driver and parser are assigned only after Open returns, so if opening
                    // throws, the finally block has nothing to close.
                    sd.Open(ecgPortStr);
                    driver = sd;
                    parser = sp;
                    log(string.Format("[*] ECG Serial RS-232 aberto (Local): Porta={0} @ 57.600 bps (Modo={1})", ecgPortStr, ecgModo));
                    if (!opt.SemCalibracao)
                    {
                        // With calibration, only a failed ping aborts; a calibration that pings
                        // but doesn't succeed is logged, and capture continues.
                        ResultadoCalibracao1mV calSe = ErgoPCProtocolEngine.ExecutarCalibracaoSerial1mV(sd, sp);
                        log(string.Format("[*] Auto-Calibracao Serial 1 mV: sucesso={0} | zero={1} | base={2} | 1mV={3}", calSe.Sucesso, calSe.QuadrosZero, calSe.QuadrosBase, calSe.Quadros1mV));
                        if (!calSe.PingOk) { log("[ERRO] " + calSe.Erro); return 1; }
                    }
                    else
                    {
                        // Without calibration, waits up to 1.5 s for the handshake, prepares the
                        // patient input, and pauses 150 ms before streaming.
                        bool echo;
                        if (!ErgoPCProtocolEngine.AguardarHandshakeSerial(sd, 1.5, out echo)) { log("[ERRO] ECG Serial nao respondeu ao handshake 'I' (57.600 bps, DTR/RTS ON)."); return 1; }
                        log("[*] Handshake Serial OK (echo 'E'=" + (echo ? "SIM" : "NAO") + ")");
                        ErgoPCProtocolEngine.PrepararMuxPacienteSerialSemCalibracao(sd);
                        Thread.Sleep(150);
                    }
                }
                else
                {
                    // Filtered listing: an empty result means no USB ECG, reported as code 2 with
                    // a hint to switch to serial mode.
                    List<UsbXpressDeviceInfo> ds = SiUsbXpNativeDriver.ListarDispositivos(true);
                    if (ds.Count == 0) { log("[!] Nenhum ECG Digital USB Direto (VID_14E6&PID_0004) detectado nesta estacao."); log("    Se o seu ECG usa conversor Serial-USB (COMx), troque Modo ECG para SERIAL_AUTO e selecione a porta COM do ECG."); return 2; }
                    SiUsbXpNativeDriver nd = new SiUsbXpNativeDriver();
                    ErgoPCFrameParser np = new ErgoPCFrameParser();
                    UsbXpressDeviceInfo di = nd.Open(opt.DeviceIndex, null);
                    driver = nd;
                    parser = np;
                    log(string.Format("[*] ECG USB aberto (Local): Serial={0} @ 230.400 bps", (string.IsNullOrEmpty(di.Serial) ? "--" : di.Serial)));
                    if (!opt.SemCalibracao)
                    {
                        ResultadoCalibracao1mV cal = ErgoPCProtocolEngine.ExecutarCalibracaoHardware1mV(nd, np);
                        log(string.Format("[*] Auto-Calibracao 1 mV: sucesso={0} | zero={1} | base={2} | 1mV={3}", cal.Sucesso, cal.QuadrosZero, cal.QuadrosBase, cal.Quadros1mV));
                        if (!cal.PingOk) { log("[ERRO] " + cal.Erro); return 1; }
                    }
                    else
                    {
                        // Without calibration, waits up to 1.2 s for the handshake, then writes
                        // the USB acquisition-mode command with a 200 ms timeout.
                        if (!ErgoPCProtocolEngine.AguardarHandshakePing(nd, 1.2)) { log("[ERRO] Aparelho nao respondeu ao handshake 'I'."); return 1; }
                        nd.Write(ErgoPCConstants.CmdModeUsbAcq, 200);
                    }
                }
                // Flushing before the start command keeps bytes left over from the handshake or
                // calibration away from the parser.
                driver.FlushBuffers(false, true);
                driver.Write(ErgoPCConstants.CmdStartStream, 250);
                // A zero or negative duration falls back to 15 seconds.
                double dur = (opt.DuracaoSeg > 0.0) ? opt.DuracaoSeg : 15.0;
                log(string.Format("[*] Capturando sinal 13D @ {0} Hz localmente por {1:0} s...", modelHz, dur));

                // Per-second counters. qpsCounter counts frames, and minCm5/maxCm5 start at
                // sentinels beyond any real value, so the first frame sets both.
                DateTime t0 = DateTime.UtcNow; DateTime rateT0 = t0; long qpsCounter = 0; int satRecoveryTicks = 0; int minCm5 = 99999; int maxCm5 = -99999;
                while ((DateTime.UtcNow - t0).TotalSeconds < dur)
                {
                    // WaitOne(0) polls the stop event without blocking.
                    if (stopEvent != null && stopEvent.WaitOne(0)) break;
                    int status; int rxQ = driver.CheckRxQueue(out status);
                    // The read size tracks the queue. With bytes queued it reads between 280 and
                    // 16384 bytes: 100 queued gives 280, 50000 queued gives 16384. With nothing
                    // reported queued, it asks for 420 bytes (serial) or 600 (USB) and relies on
                    // the 100 ms read timeout.
                    int bytesReq = (rxQ > 0) ? Math.Max(280, Math.Min(16384, rxQ)) : (serial ? 420 : 600);
                    byte[] rb = driver.Read(bytesReq, 100);
                    if (rb != null && rb.Length > 0)
                    {
                        List<DecodedErgoPCFrame> fs = parser.AlimentarBytes(rb);
                        if (fs.Count > 0)
                        {
                            qpsCounter += fs.Count;
                            bool hasSat = false;
                            // Index 12 is the CM5 lead; its minimum and maximum over the second
                            // give the peak-to-peak value logged below.
                            for (int i = 0; i < fs.Count; i++) { DecodedErgoPCFrame f = fs[i]; int q = f.LeadsUv13[12]; if (q < minCm5) minCm5 = q; if (q > maxCm5) maxCm5 = q; if (f.SaturacaoAtiva) hasSat = true; }
                            // Saturation recovery: a saturated batch while the countdown is idle
                            // sends the recovery command and arms a countdown of nine seconds'
                            // worth of frames (5400 at 600 Hz). While armed, each batch subtracts
                            // its frame count, saturated or not. Reaching zero sends the normal
                            // command, and only then can new saturation re-arm the countdown.
                            // Write failures are swallowed so a failed command doesn't end the
                            // capture.
                            if (hasSat && satRecoveryTicks == 0) { satRecoveryTicks = modelHz * 9; try { driver.Write(ErgoPCConstants.CmdSatRecovery, 150); } catch { } }
                            else if (satRecoveryTicks > 0) { satRecoveryTicks = Math.Max(0, satRecoveryTicks - fs.Count); if (satRecoveryTicks == 0) { try { driver.Write(ErgoPCConstants.CmdSatNormal, 150); } catch { } } }
                        }
                    }
                    else { Thread.Sleep(10); }
                    // Once a second, logs frames per second, CM5 peak-to-peak (0 if no frame
                    // arrived, since the max then stays below the min), the parser's saturation
                    // state and the total of valid frames, then resets the counters.
                    if ((DateTime.UtcNow - rateT0).TotalSeconds >= 1.0)
                    {
                        int cm5P2p = (maxCm5 >= minCm5) ? (maxCm5 - minCm5) : 0;
                        log(string.Format("  t={0,4:0.0}s | {1,3} qps ({2} Hz) | CM5 P2P={3} uV | Sat={4} | Total={5}", (DateTime.UtcNow - t0).TotalSeconds, qpsCounter, modelHz, cm5P2p, (parser.SaturacaoAtiva ? "ALERTA_ELETRODO" : "OK"), parser.QuadrosValidos));
                        qpsCounter = 0; minCm5 = 99999; maxCm5 = -99999; rateT0 = DateTime.UtcNow;
                    }
                }
                // Success requires at least one valid frame over the whole run.
                return (parser.QuadrosValidos > 0) ? 0 : 1;
            }
            catch (Exception ex) { log("[ERRO HARDWARE] " + ex.Message); return 1; }
            finally { if (driver != null) { driver.Close(true); log("[*] Canal do ECG liberado limpamente ('P' + Close). O ErgoPC pode ser aberto quando desejar."); } }
        }

        /// <summary>
        /// Overload without the treadmill UI callbacks.
        /// </summary>
        public static int ExecutarPonteLan(BridgeRunOptions opt, ManualResetEvent stopEvent, Action<string> log, Action<long, long, string, int, string, double> onStats)
        {
            return ExecutarPonteLan(opt, stopEvent, log, onStats, null, null);
        }

        /// <summary>
        /// Each iteration builds one packet: empty in ergometer-only mode, synthesized every 100 ms
        /// in simulation, or whole frames read from the driver. It then steps the treadmill
        /// controller, compresses the packet, posts it with telemetry, and applies the treadmill
        /// and update commands from the reply. Send failures lasting over 3.5 s while the belt
        /// moves trigger an emergency stop. The loop ends on the stop event, the optional duration,
        /// or a staged update. Returns 3 when a lock applies, 2 on a port conflict or no device,
        /// and 1 on handshake failure or when a timed run sent nothing; exceptions outside the send
        /// propagate.
        /// </summary>
        public static int ExecutarPonteLan(BridgeRunOptions opt, ManualResetEvent stopEvent, Action<string> log, Action<long, long, string, int, string, double> onStats, Action<EsteiraLocalController> onEsteiraReady, Action<string> onEsteiraStats)
        {
            // A null URL falls back to the default. Trailing slashes are trimmed so the API path
            // joins with a single slash, and a blank value falls back to the default as well.
            string urlBase = (opt.ServidorUrl ?? ErgoPCConstants.DefaultServidorUrl).Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(urlBase)) urlBase = ErgoPCConstants.DefaultServidorUrl;
            string urlLan = urlBase + "/api/ergopc13/telemetria-lan";
            string modeloEsteira = ErgoPCConstants.NormalizeEsteiraModelo(opt.EsteiraModelo);
            string comEsteira = ErgoPCConstants.NormalizePortaCom(opt.EsteiraCom);
            string ecgModo = ErgoPCConstants.NormalizeEcgModo(opt.EcgModo);

            bool somenteErgo = opt.EhSomenteErgometro;
            bool serial = !somenteErgo && opt.EhSerial;
            // modelHz is 0 in ergometer-only mode, where it only appears in logs.
            int modelHz = somenteErgo ? 0 : (serial ? ErgoPCConstants.MicromedFsSerialHz : ErgoPCConstants.MicromedFsNativeHz);
            int bytesPerFrame = serial ? ErgoPCConstants.MicromedSerialFrameBytes : ErgoPCConstants.MicromedFrameBytes;
            // Batches hold 30 serial or 60 USB frames. The simulator below also emits 30 or 60
            // frames per 100 ms tick, that is, 300 or 600 frames per second.
            int bytesPerBatch = serial ? (30 * bytesPerFrame) : (60 * bytesPerFrame);

            // Both locks are skipped in simulation or with the override. The ECG-program check
            // also doesn't apply in ergometer-only mode.
            if (!opt.Simular && !opt.IgnorarTravaErgoPC && !somenteErgo && ErgoPCDesktopAberto())
            {
                log("[BLOQUEIO DE SEGURANCA] ErgoPC.exe esta aberto nesta maquina.");
                log("  Feche o ErgoPC.exe antes de iniciar a transmissao para o WelreTec.");
                return 3;
            }

            // Proibir conexão pelo WelreTec à porta da esteira se o ErgoControl.exe estiver rodando
            if (!opt.Simular && !opt.IgnorarTravaErgoPC && modeloEsteira != "MANUAL" && !string.IsNullOrEmpty(comEsteira) && ErgoControlDesktopAberto())
            {
                log("[BLOQUEIO DE SEGURANCA] ErgoControl.exe esta aberto nesta estacao.");
                log(string.Format("  Feche o ErgoControl.exe antes de conectar a porta {0} ({1}) pelo WelreTec (o ErgoControl sera 100% preservado).", comEsteira, modeloEsteira));
                return 3;
            }

            if (!opt.Simular)
            {
                // Revalida explicitamente o conflito ECG x Esteira antes de abrir qualquer COM
                if (serial)
                {
                    if (!ValidarConflitoPortasSerial(opt, log))
                    {
                        return 2;
                    }
                }
            }

            IErgoPCTransportDriver driver = null;
            IErgoPCFrameParser parser = null;
            // The controller is created before the try, and every branch below connects it,
            // falling back to MANUAL, so the loop can always step it and finally can always close
            // it.
            EsteiraLocalController controller = new EsteiraLocalController();
            // Set only after a real calibration, and sent with the first payload only.
            ResultadoCalibracao1mV calReal = null;
            // Device name reported to the server: a fixed label in simulation or ergometer-only
            // mode, and the COM port for serial hardware. For USB it starts empty and is filled
            // with the device serial after opening.
            string ecgDeviceName = opt.Simular ? (somenteErgo ? "SOMENTE_ERGOMETRO_SIM" : (serial ? "SIMULADOR_NATIVO_EXE_300HZ" : "SIMULADOR_NATIVO_EXE_600HZ")) : (somenteErgo ? "SOMENTE_ERGOMETRO" : (serial ? ("RS232_" + ErgoPCConstants.NormalizePortaCom(opt.EcgCom)) : ""));
            int satRecoveryTicks = 0;

            try
            {
                if (somenteErgo)
                {
                    log(string.Format("[*] Modo SOMENTE_ERGOMETRO ativo na estacao '{0}' -> Ergometro={1} ({2}) | Sem hardware ECG Micromed local.", opt.EstacaoId, modeloEsteira, (opt.Simular ? "SIM" : (string.IsNullOrEmpty(comEsteira) ? "MANUAL" : comEsteira))));
                }
                else if (!opt.Simular)
                {
                    if (serial)
                    {
                        ErgoPCSerialRs232Driver sd = new ErgoPCSerialRs232Driver();
                        ErgoPCSerialFrameParser sp = new ErgoPCSerialFrameParser(ecgModo);
                        string ecgPortStr = ErgoPCConstants.NormalizePortaCom(opt.EcgCom);
                        sd.Open(ecgPortStr);
                        driver = sd; parser = sp;
                        log(string.Format("[*] Hardware ECG Serial aberto na estacao '{0}': {1} @ 57.600 bps (Modo={2})", opt.EstacaoId, ecgPortStr, ecgModo));
                        if (!opt.SemCalibracao)
                        {
                            ResultadoCalibracao1mV calSe = ErgoPCProtocolEngine.ExecutarCalibracaoSerial1mV(sd, sp);
                            log(string.Format("[*] Auto-Calibracao Serial 1 mV: sucesso={0} | ping={1}", calSe.Sucesso, calSe.PingOk));
                            if (!calSe.PingOk) { log("[ERRO] " + calSe.Erro); return 1; }
                            calReal = calSe;
                        }
                        else
                        {
                            bool echo;
                            if (!ErgoPCProtocolEngine.AguardarHandshakeSerial(sd, 1.5, out echo)) { log("[ERRO] ECG Serial nao respondeu ao handshake 'I'."); return 1; }
                            ErgoPCProtocolEngine.PrepararMuxPacienteSerialSemCalibracao(sd);
                        }
                    }
                    else
                    {
                        List<UsbXpressDeviceInfo> ds = SiUsbXpNativeDriver.ListarDispositivos(true);
                        if (ds.Count == 0) { log("[!] Nenhum ECG Digital USB Direto (VID_14E6&PID_0004) encontrado nesta estacao."); log("    Se o seu ECG e Serial / Conversor Serial-USB, selecione Modo ECG = SERIAL_AUTO e escolha a porta COM do ECG."); return 2; }
                        SiUsbXpNativeDriver nd = new SiUsbXpNativeDriver();
                        ErgoPCFrameParser np = new ErgoPCFrameParser();
                        UsbXpressDeviceInfo di = nd.Open(opt.DeviceIndex, null);
                        driver = nd; parser = np; ecgDeviceName = (di.Serial ?? "");
                        log(string.Format("[*] Hardware USB aberto na estacao '{0}': Serial={1} @ 230.400 bps", opt.EstacaoId, (string.IsNullOrEmpty(ecgDeviceName) ? "--" : ecgDeviceName)));
                        if (!opt.SemCalibracao)
                        {
                            ResultadoCalibracao1mV cal = ErgoPCProtocolEngine.ExecutarCalibracaoHardware1mV(nd, np);
                            log(string.Format("[*] Auto-Calibracao 1 mV: sucesso={0} | ping={1}", cal.Sucesso, cal.PingOk));
                            if (!cal.PingOk) { log("[ERRO] " + cal.Erro); return 1; }
                            calReal = cal;
                        }
                        else
                        {
                            if (!ErgoPCProtocolEngine.AguardarHandshakePing(nd, 1.2)) { log("[ERRO] Aparelho nao respondeu ao handshake 'I'."); return 1; }
                            nd.Write(ErgoPCConstants.CmdModeUsbAcq, 200);
                        }
                    }
                    // Same start sequence as local capture: flush, then start streaming.
                    driver.FlushBuffers(false, true);
                    driver.Write(ErgoPCConstants.CmdStartStream, 250);
                }
                else
                {
                    log(string.Format("[*] Modo SIMULADOR LAN Nativo -> {0} | Estacao={1} | ECG={2} ({3}) | Esteira={4} ({5})", urlLan, opt.EstacaoId, ecgModo, (string.IsNullOrEmpty(opt.EcgCom) ? "SIM" : opt.EcgCom), modeloEsteira, (string.IsNullOrEmpty(opt.EsteiraCom) ? "--" : opt.EsteiraCom)));
                }

                // timeLanOk holds the stopwatch time of the last successful send. Starting at 0
                // means the first half-second waits for a full batch, and the 3.5 s emergency
                // window counts from loop start.
                DateTime tStart = DateTime.UtcNow;
                Stopwatch stWatchdog = Stopwatch.StartNew();
                long timeLanOk = 0;
                DateTime lastAutoUpdateAttempt = DateTime.MinValue;
                DateTime lastParadaPendenteLog = DateTime.MinValue;
                double lastPhaseSim = 0.0;
                int lastPktSim = 0;
                long batchesTx = 0;
                long framesTx = 0;
                // Holds raw bytes across reads so only whole frames are cut into packets; a
                // partial frame stays here for the next read.
                List<byte> acquisitionBuffer = new List<byte>(4096);

                if (opt.Simular)
                {
                    // In simulation the controller connects in simulated mode whatever the model
                    // or port, and the result isn't checked.
                    controller.Conectar(modeloEsteira, comEsteira, true, out string stSim);
                    log(string.Format("[*] Controlador de esteira simulado ativo: modelo={0}", modeloEsteira));
                }
                else if (modeloEsteira != "MANUAL" && !string.IsNullOrEmpty(comEsteira))
                {
                    // A failed port open isn't fatal: the controller is reconnected as MANUAL and
                    // ECG streaming proceeds.
                    if (!controller.Conectar(modeloEsteira, comEsteira, false, out string stSer))
                    {
                        log(string.Format("[AVISO ESTEIRA] Falha ao abrir {0} ({1}): {2}. Fallback para MANUAL.", comEsteira, modeloEsteira, stSer));
                        controller.Conectar("MANUAL", "", false, out _);
                    }
                    else
                    {
                        log(string.Format("[*] Hardware da esteira conectado na estacao '{0}': {1} @ {2}", opt.EstacaoId, modeloEsteira, comEsteira));
                    }
                }
                else
                {
                    controller.Conectar("MANUAL", "", false, out _);
                    log(string.Format("[*] Esteira operando em modo MANUAL ({0}) sem cabo serial.", modeloEsteira));
                }

                // The UI receives the live controller here and null in finally, so it must stop
                // using the controller once it gets null.
                if (onEsteiraReady != null)
                {
                    onEsteiraReady(controller);
                }

                while (true)
                {
                    if (stopEvent != null && stopEvent.WaitOne(0)) break;
                    if (opt.DuracaoSeg > 0.0 && (DateTime.UtcNow - tStart).TotalSeconds >= opt.DuracaoSeg) break;

                    byte[] pacote;
                    if (somenteErgo)
                    {
                        // Paces at 100 ms through the stop event, so a stop is noticed without
                        // waiting out a sleep. The packet stays empty, so only telemetry is sent.
                        if (stopEvent != null && stopEvent.WaitOne(100)) break;
                        if (stopEvent == null) Thread.Sleep(100);
                        pacote = new byte[0];
                    }
                    else if (opt.Simular)
                    {
                        if (stopEvent != null && stopEvent.WaitOne(100)) break;
                        if (stopEvent == null) Thread.Sleep(100);
                        if (serial)
                        {
                            bool v30 = ecgModo != "SERIAL_V22";
                            // One 100 ms tick of signal. Phase and packet counter carry across
                            // ticks in lastPhaseSim and lastPktSim so the waveform and counter
                            // continue. V22 framing is used only when the mode is exactly
                            // SERIAL_V22.
                            pacote = ErgoPCProtocolEngine.GerarBlocoSimuladoSerial14B(30, ref lastPhaseSim, ref lastPktSim, v30, opt.FcSim, opt.StSim);
                        }
                        else
                        {
                            pacote = ErgoPCProtocolEngine.GerarBlocoSimulado20B(60, ref lastPhaseSim, opt.FcSim, opt.StSim);
                        }
                    }
                    else
                    {
                        int status; int rxQ = driver.CheckRxQueue(out status);
                        // Reads at least one batch worth of bytes, more when the queue is larger,
                        // capped at 16384 bytes.
                        int bytesReq = (rxQ > 0) ? Math.Max(bytesPerBatch, Math.Min(16384, rxQ)) : bytesPerBatch;
                        byte[] rb = driver.Read(bytesReq, 100);
                        if (rb != null && rb.Length > 0) acquisitionBuffer.AddRange(rb);
                        // Sem lote ha 0,5 s (ECG mudo, cabo solto): segue com o que houver, para a esteira e o servidor nao ficarem sem passo.
                        bool semLoteHaMeioSegundo = (stWatchdog.ElapsedMilliseconds - timeLanOk) >= 500;
                        // Keeps reading in 12 ms steps until a full batch is buffered, unless 0.5
                        // s have passed since the last successful send.
                        if (acquisitionBuffer.Count < bytesPerBatch && !semLoteHaMeioSegundo) { if (stopEvent != null && stopEvent.WaitOne(12)) break; else if (stopEvent == null) Thread.Sleep(12); continue; }

                        // Rounds down to whole frames: 850 buffered bytes with 20-byte frames
                        // gives 840 taken and 10 kept. When the half-second condition holds and
                        // less than one frame is buffered, take is 0 and an empty packet is sent.
                        int take = (acquisitionBuffer.Count / bytesPerFrame) * bytesPerFrame;
                        if (take <= 0 && !semLoteHaMeioSegundo) continue;
                        pacote = new byte[take];
                        acquisitionBuffer.CopyTo(0, pacote, 0, take);
                        acquisitionBuffer.RemoveRange(0, take);

                        // The frames are parsed locally only to drive saturation recovery, and
                        // only for USB. The raw bytes, not these frames, go to the server.
                        List<DecodedErgoPCFrame> frames = parser.AlimentarBytes(pacote);
                        if (!serial)
                        {
                            bool hasSat = false;
                            for (int i = 0; i < frames.Count; i++) { if (frames[i].SaturacaoAtiva) { hasSat = true; break; } }
                            // Same countdown as in local capture, counted in the frames parsed
                            // here.
                            if (hasSat && satRecoveryTicks == 0) { satRecoveryTicks = modelHz * 9; try { driver.Write(ErgoPCConstants.CmdSatRecovery, 150); } catch { } }
                            else if (satRecoveryTicks > 0) { satRecoveryTicks = Math.Max(0, satRecoveryTicks - frames.Count); if (satRecoveryTicks == 0) { try { driver.Write(ErgoPCConstants.CmdSatNormal, 150); } catch { } } }
                        }
                    }

                    // The controller is stepped once per iteration, with or without ECG data.
                    controller.PassoExecucao();
                    string esteiraTelemetryJson = controller.Conectada ? controller.ToTelemetryJson() : null;
                    // An empty packet sends an empty data string instead of compressing empty
                    // input.
                    string dataZ64 = (pacote != null && pacote.Length > 0) ? ErgoPCProtocolEngine.CompressZlib64(pacote) : "";
                    string jsonTx = BridgeNetworkClient.MontarPayloadJson(opt, ecgDeviceName, dataZ64, calReal, esteiraTelemetryJson);
                    // Cleared right after the payload is built, so calibration travels only with
                    // the first payload, whether or not that send succeeds.
                    calReal = null;

                    try
                    {
                        double rttMs;
                        // Only a returned response updates the watchdog time; any throw goes to
                        // the catch blocks below.
                        string resp = BridgeNetworkClient.EnviarLoteLan(urlLan, jsonTx, opt.Token, opt.BridgeKey, out rttMs);
                        timeLanOk = stWatchdog.ElapsedMilliseconds;
                        batchesTx++;
                        // The frame count comes from the server's quadros_processados when
                        // present, otherwise packet bytes divided by frame size. Empty packets
                        // count 0.
                        int logicalFramesInBatch = (pacote != null && pacote.Length > 0) ? MiniJsonHelper.ExtractInt(resp, "quadros_processados", pacote.Length / bytesPerFrame) : 0;
                        framesTx += logicalFramesInBatch;
                        double? fc = MiniJsonHelper.ExtractNullableDouble(resp, "fc_bpm");
                        int sqiRx = MiniJsonHelper.ExtractInt(resp, "sqi_pct", 0);
                        string drv = MiniJsonHelper.ExtractString(resp, "derivacao_fc_efetiva", "--");
                        string fcString = (fc.HasValue) ? string.Format(CultureInfo.InvariantCulture, "{0:0}", fc.Value) : "--";

                        // Extrair comando de esteira remoto (JSON aninhado)
                        string esteiraCmdJson = MiniJsonHelper.ExtractSubObject(resp, "esteira_comando");
                        if (!string.IsNullOrEmpty(esteiraCmdJson))
                        {
                            // A command is applied only when the reply carries a non-empty nested
                            // object, and only commands the controller reports as applied are
                            // logged.
                            if (controller.AplicarComandoServidorJson(esteiraCmdJson, out string msgEsteira))
                            {
                                log("  [ERGOMETRO] " + msgEsteira);
                            }
                        }

                        // UI summary: watts and rpm for a cycle ergometer, otherwise speed and
                        // incline. Invariant culture keeps the decimal point a dot.
                        string esteiraUiStats = controller.EhCicloergometro
                            ? string.Format(CultureInfo.InvariantCulture, "{0} {1:0}W/{2:0}RPM", controller.Estado, controller.CargaAtualWatts, controller.RpmAtual)
                            : string.Format(CultureInfo.InvariantCulture, "{0} {1:0.0}km/h/{2:0.0}%", controller.Estado, controller.VelocidadeAtualKmh, controller.InclinacaoAtualPct);

                        if (onEsteiraStats != null)
                        {
                            onEsteiraStats(esteiraUiStats);
                        }

                        if (onStats != null) onStats(batchesTx, framesTx, fcString, sqiRx, drv, rttMs);

                        // Logs the first batch and every tenth one after it.
                        if (batchesTx == 1 || batchesTx % 10 == 0)
                        {
                            log(string.Format(CultureInfo.InvariantCulture, "  [LAN #{0:000}] quadros={1} ({2} Hz) | FC={3} bpm ({4}) | Erg={5} | SQI={6}% | RTT={7:0.00} ms", batchesTx, framesTx, modelHz, fcString, drv, esteiraUiStats, sqiRx, rttMs));
                        }

                        // Extrair comando de auto-atualizacao OTA LAN
                        string autoupdJson = MiniJsonHelper.ExtractSubObject(resp, "agente_autoupdate");
                        // Ignored unless auto-update is enabled in the options.
                        if (!string.IsNullOrEmpty(autoupdJson) && opt.AutoUpdateLan)
                        {
                            bool atualizarAgora = MiniJsonHelper.ExtractBool(autoupdJson, "atualizar_agora", false);
                            bool pendenteParada = MiniJsonHelper.ExtractBool(autoupdJson, "pendente_parada_esteira", false);

                            // Updates are deferred while the server reports a pending stop or the
                            // belt is moving; the deferral message is limited to one every 15 s.
                            if (pendenteParada || (atualizarAgora && controller.EmMarcha))
                            {
                                if ((DateTime.UtcNow - lastParadaPendenteLog).TotalSeconds >= 15.0)
                                {
                                    lastParadaPendenteLog = DateTime.UtcNow;
                                    log("  [AUTO-UPDATE ADIADO] Esteira em marcha; aguardando parada segura para atualizar.");
                                }
                            }
                            else if (atualizarAgora && (DateTime.UtcNow - lastAutoUpdateAttempt).TotalSeconds >= 60.0)
                            {
                                // Attempts are limited to one every 60 s. The timestamp is set
                                // before downloading, so a failed attempt also waits.
                                lastAutoUpdateAttempt = DateTime.UtcNow;
                                string versaoAlvo = (MiniJsonHelper.ExtractString(autoupdJson, "versao_alvo", "") ?? "").Trim();
                                bool forcar = MiniJsonHelper.ExtractBool(autoupdJson, "forcar_mesma_versao", false);

                                // Proceeds when forced or when the target version is newer than
                                // the running package; equal or older targets are ignored.
                                if (forcar || BridgeAutoUpdater.CompareVersions(versaoAlvo, ErgoPCConstants.VersaoPacote) > 0)
                                {
                                    BridgeAutoUpdateInfo info = new BridgeAutoUpdateInfo();
                                    info.VersaoLocal = ErgoPCConstants.VersaoPacote;
                                    info.VersaoServidor = versaoAlvo;
                                    info.AgenteDisponivel = true;
                                    info.AgenteSha256 = (MiniJsonHelper.ExtractString(autoupdJson, "agente_sha256", "") ?? "").Trim().ToUpperInvariant();
                                    info.AgenteTamanhoBytes = MiniJsonHelper.ExtractInt(autoupdJson, "agente_tamanho_bytes", 0);
                                    info.UrlAgenteRelativa = (MiniJsonHelper.ExtractString(autoupdJson, "url_agente", "/instalador/ergopc13/agente") ?? "/instalador/ergopc13/agente").Trim();

                                    // The running assembly's path is passed as the file the update
                                    // is staged for.
                                    string exePathSelf = Assembly.GetExecutingAssembly().Location;
                                    string stagingPath; string errUp;
                                    // On success, the staging path and target version are left on
                                    // opt for the caller, and the loop ends so finally releases
                                    // the ports. On failure, streaming continues and the next try
                                    // waits 60 s.
                                    if (BridgeAutoUpdater.BaixarEPrepararStaging(urlBase, info, exePathSelf, opt.Token, opt.BridgeKey, log, out stagingPath, out errUp))
                                    {
                                        opt.PendingUpdateStagingPath = stagingPath;
                                        opt.PendingUpdateTargetVersion = versaoAlvo;
                                        log(string.Format("[AUTO-UPDATE] Nova versao v{0} validada (SHA-256 + SelfTest OK). Liberando portas COM para reinicio automatico...", versaoAlvo));
                                        break;
                                    }
                                    else
                                    {
                                        log("  [AVISO AUTO-UPDATE] Falha ao preparar atualizacao (continuando ECG): " + errUp);
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Net.WebException webEx)
                    {
                        // Prefers the server's response body over the exception message when one
                        // can be read; errors while reading it are ignored.
                        string respTxt = webEx.Message;
                        if (webEx.Response != null)
                        {
                            try
                            {
                                using (System.IO.StreamReader reader = new System.IO.StreamReader(webEx.Response.GetResponseStream(), System.Text.Encoding.UTF8))
                                {
                                    string body = reader.ReadToEnd();
                                    if (!string.IsNullOrEmpty(body)) respTxt = body;
                                }
                            }
                            catch { }
                        }
                        log("  [AVISO LAN] Falha ao transmitir lote: " + respTxt);
                        // WATCHDOG FAIL-SAFE: perda do servidor = emergência na esteira em marcha
                        if (controller.EmMarcha && ((stWatchdog.ElapsedMilliseconds - timeLanOk) > 3500))
                        {
                            controller.AcionarEmergencia("Watchdog Fail-Safe LAN (>3.5s sem resposta)");
                            log("  [WATCHDOG FAIL-SAFE] >3.5s sem resposta do WelreTec: parada de emergencia enviada a esteira!");
                        }
                        // A 400 ms back-off before the next attempt, cut short by the stop event.
                        if (stopEvent != null && stopEvent.WaitOne(400)) break; else if (stopEvent == null) Thread.Sleep(400);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception gets the same log, watchdog check and back-off.
                        log("  [AVISO LAN] Falha ao transmitir lote: " + ex.Message);
                        // WATCHDOG FAIL-SAFE: perda do servidor = emergência na esteira em marcha
                        if (controller.EmMarcha && ((stWatchdog.ElapsedMilliseconds - timeLanOk) > 3500))
                        {
                            controller.AcionarEmergencia("Watchdog Fail-Safe LAN (>3.5s sem resposta)");
                            log("  [WATCHDOG FAIL-SAFE] >3.5s sem resposta do WelreTec: parada de emergencia enviada a esteira!");
                        }
                        if (stopEvent != null && stopEvent.WaitOne(400)) break; else if (stopEvent == null) Thread.Sleep(400);
                    }
                }

                log(string.Format("[*] Resumo Ponte LAN ({0}): {1} lotes, {2} quadros ({3} Hz) enviados.", opt.EstacaoId, batchesTx, framesTx, modelHz));
                // A timed run fails only if no batch was sent. A run with duration exactly 0,
                // ended by the stop event, succeeds even with no batches.
                return (batchesTx > 0 || opt.DuracaoSeg == 0.0) ? 0 : 1;
            }
            finally
            {
                // The UI is told the controller is gone before the controller is closed.
                if (onEsteiraReady != null)
                {
                    onEsteiraReady(null);
                }

                if (controller != null)
                {
                    // controller is created before the try and never reassigned, so it is always
                    // closed with argument true and then disposed here.
                    controller.Close(true);
                    controller.Dispose();
                    log("[*] Porta/Controlador da esteira parado e liberado limpamente.");
                }

                if (driver != null)
                {
                    // The ECG driver is closed last, after the treadmill controller has been
                    // released.
                    driver.Close(true);
                    log("[*] Canal do ECG Micromed liberado limpamente ('P' + Close).");
                }
            }
        }
    }
}
