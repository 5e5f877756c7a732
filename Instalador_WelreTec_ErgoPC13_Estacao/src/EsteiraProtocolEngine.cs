/*
 * Maps a treadmill or exercise-bike model name to a profile of serial settings and limits, turns
 * target speed, incline, load or torque into command frames for that model, and decodes the bike's
 * reply stream. ObterPerfil is the hub. The two frame builders clamp their inputs to its limits
 * and choose an encoding by its Codigo, while the stop-frame builder and the RX decoder branch on
 * the normalized model name directly. For Inbramed treadmills, the caller feeds NovoInbramedRaw
 * from one call back in as currentInbramedRaw on the next, so the speed ramps one raw step per
 * call. The RX decoder hands back trailing bytes of an incomplete frame separately from the
 * decoded frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Minedor.WelreTec.ErgoPC13
{
    public static class EsteiraProtocolEngine
    {
        /// <summary>
        /// True only for the three CG bike codes after normalization; every other name, including
        /// an unrecognized one, is treated as a treadmill.
        /// </summary>
        public static bool EhCicloergometro(string modelo)
        {
            string n = ErgoPCConstants.NormalizeEsteiraModelo(modelo);
            return n == "INBRAMED_CG04"
                || n == "INBRAMED_CG08"
                || n == "INBRAMED_CG12";
        }

        /// <summary>
        /// A null mode becomes CARGA, and any text containing TORQ after upper-casing gives TORQUE.
        /// For example "torque" yields TORQUE, while "watts" or "" yields CARGA.
        /// </summary>
        public static string NormalizeModoCargaCiclo(string modo)
        {
            string m = (modo ?? "CARGA").Trim().ToUpperInvariant();
            if (m.Contains("TORQ"))
            {
                return "TORQUE";
            }
            return "CARGA";
        }

        /// <summary>
        /// Bands are: zero or negative is PARADO, above 0 and below 55 is ABAIXO_IDEAL, 55 to 65
        /// inclusive is FAIXA_IDEAL, and anything above 65 is ACIMA_IDEAL. For example, 65.5 rpm
        /// gives ACIMA_IDEAL.
        /// </summary>
        public static string ClassificarFaixaCadenciaRpm(double rpm)
        {
            if (rpm <= 0)
            {
                return "PARADO";
            }
            if (rpm < 55)
            {
                return "ABAIXO_IDEAL";
            }
            if (rpm <= 65)
            {
                return "FAIXA_IDEAL";
            }
            return "ACIMA_IDEAL";
        }

        /// <summary>
        /// Negative loads count as 0 W. Only a stopped bike with no load gives 1 MET; pedalling at
        /// 0 W gives 7 / 3.5 = 2 METs.
        /// </summary>
        public static double CalcularMetsCiclo(double cargaWatts, bool emMarcha)
        {
            double w = Math.Max(0, cargaWatts);
            if (!emMarcha && w <= 0)
            {
                return 1;
            }
            // Formula ACSM cicloergometro: VO2 (ml/kg/min) = 7 + 10.8 * W/kg
            double vo2 = 7.0 + (10.8 * w / 75.0);
            return Math.Round(Math.Max(1.0, vo2 / 3.5), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Builds a new profile on each call. Any name that normalizes to none of the listed codes
        /// falls through to the CENTURION_200 profile at the end. Bike profiles set speed and
        /// incline limits to 0 and give load and torque limits, while treadmill profiles leave
        /// CargaMaxWatts and TorqueMaxKgfm unassigned.
        /// </summary>
        public static EsteiraProtocolProfile ObterPerfil(string modelo)
        {
            string normalizado = ErgoPCConstants.NormalizeEsteiraModelo(modelo);
            // The three CG bikes share serial settings and differ only in name, protocol tag and
            // CargaMaxWatts (400, 800 or 1200 W).
            if (normalizado == "INBRAMED_CG04")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "INBRAMED_CG04",
                    TipoErgometro = "CICLOERGOMETRO",
                    Nome = "Inbramed / Inbrasport Ciclomaca CGL-04 / CG-04 (400 W)",
                    Protocolo = "INBRAMED_CICLO_CG04_5B_9600_8N1",
                    BaudRate = 9600,
                    Paridade = "N",
                    Dtr = true,
                    Rts = true,
                    IntervaloCicloMs = 500,
                    VelocidadeMinMarchaKmh = 0,
                    VelocidadeMaxKmh = 0,
                    InclinacaoMaxPct = 0,
                    CargaMinMarchaWatts = 5,
                    CargaMaxWatts = 400,
                    TorqueMaxKgfm = 4.0
                };
            }
            if (normalizado == "INBRAMED_CG08")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "INBRAMED_CG08",
                    TipoErgometro = "CICLOERGOMETRO",
                    Nome = "Inbramed Cicloergometro CG-08 (800 W)",
                    Protocolo = "INBRAMED_CICLO_CG08_5B_9600_8N1",
                    BaudRate = 9600,
                    Paridade = "N",
                    Dtr = true,
                    Rts = true,
                    IntervaloCicloMs = 500,
                    VelocidadeMinMarchaKmh = 0,
                    VelocidadeMaxKmh = 0,
                    InclinacaoMaxPct = 0,
                    CargaMinMarchaWatts = 5,
                    CargaMaxWatts = 800,
                    TorqueMaxKgfm = 4.0
                };
            }
            if (normalizado == "INBRAMED_CG12")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "INBRAMED_CG12",
                    TipoErgometro = "CICLOERGOMETRO",
                    Nome = "Inbramed Cicloergometro CG-12 (1200 W)",
                    Protocolo = "INBRAMED_CICLO_CG12_5B_9600_8N1",
                    BaudRate = 9600,
                    Paridade = "N",
                    Dtr = true,
                    Rts = true,
                    IntervaloCicloMs = 500,
                    VelocidadeMinMarchaKmh = 0,
                    VelocidadeMaxKmh = 0,
                    InclinacaoMaxPct = 0,
                    CargaMinMarchaWatts = 5,
                    CargaMaxWatts = 1200,
                    TorqueMaxKgfm = 4.0
                };
            }
            if (normalizado == "CENTURION_300")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "CENTURION_300",
                    TipoErgometro = "ESTEIRA",
                    Nome = "Micromed Centurion 300 (USB VCP PID 0005)",
                    Protocolo = "CENTURION_300_8N1_4B",
                    BaudRate = 9600,
                    Paridade = "N",
                    Dtr = false,
                    Rts = false,
                    IntervaloCicloMs = 1000,
                    VelocidadeMinMarchaKmh = 0.5,
                    VelocidadeMaxKmh = 18.0,
                    InclinacaoMaxPct = 26.0
                };
            }
            if (normalizado == "INBRAMED_KT")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "INBRAMED_KT",
                    TipoErgometro = "ESTEIRA",
                    Nome = "Inbramed KT (KT-10 / KT-12 / KT-16 / KT-10200)",
                    Protocolo = "INBRAMED_KT_15X_165MS",
                    BaudRate = 9600,
                    Paridade = "N",
                    Dtr = false,
                    Rts = false,
                    IntervaloCicloMs = 165,
                    VelocidadeMinMarchaKmh = 0.5,
                    VelocidadeMaxKmh = 16.0,
                    InclinacaoMaxPct = 26.0
                };
            }
            if (normalizado == "INBRAMED_ATL")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "INBRAMED_ATL",
                    TipoErgometro = "ESTEIRA",
                    Nome = "Inbramed ATL / Master",
                    Protocolo = "INBRAMED_ATL_10X_3B_165MS",
                    BaudRate = 9600,
                    Paridade = "N",
                    Dtr = false,
                    Rts = false,
                    IntervaloCicloMs = 165,
                    VelocidadeMinMarchaKmh = 0.5,
                    VelocidadeMaxKmh = 24.0,
                    InclinacaoMaxPct = 26.0
                };
            }
            if (normalizado == "INBRAMED_SUPER_ATL")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "INBRAMED_SUPER_ATL",
                    TipoErgometro = "ESTEIRA",
                    Nome = "Inbramed Super ATL (30 km/h, 4B)",
                    Protocolo = "INBRAMED_SATL_10X_4B_165MS",
                    BaudRate = 9600,
                    Paridade = "N",
                    Dtr = false,
                    Rts = false,
                    IntervaloCicloMs = 165,
                    VelocidadeMinMarchaKmh = 0.5,
                    VelocidadeMaxKmh = 30.0,
                    InclinacaoMaxPct = 26.0
                };
            }
            // MANUAL has BaudRate 0, and MontarQuadrosCarga and MontarQuadroParada produce no
            // bytes for it.
            if (normalizado == "MANUAL")
            {
                return new EsteiraProtocolProfile
                {
                    Codigo = "MANUAL",
                    TipoErgometro = "ESTEIRA",
                    Nome = "Controle Manual / Sem Cabo Serial",
                    Protocolo = "MANUAL_PAINEL",
                    BaudRate = 0,
                    Paridade = "N",
                    Dtr = false,
                    Rts = false,
                    IntervaloCicloMs = 500,
                    VelocidadeMinMarchaKmh = 0.0,
                    VelocidadeMaxKmh = 30.0,
                    InclinacaoMaxPct = 30.0
                };
            }

            // Default profile, used both for CENTURION_200 itself and for any unrecognized name.
            // It is the only profile with even parity.
            return new EsteiraProtocolProfile
            {
                Codigo = "CENTURION_200",
                TipoErgometro = "ESTEIRA",
                Nome = "Micromed Centurion 200 (8E1 DTR+RTS)",
                Protocolo = "CENTURION_200_8E1_3B",
                BaudRate = 9600,
                Paridade = "E",
                Dtr = true,
                Rts = true,
                IntervaloCicloMs = 1000,
                VelocidadeMinMarchaKmh = 1.5,
                VelocidadeMaxKmh = 18.0,
                InclinacaoMaxPct = 26.0
            };
        }

        /// <summary>
        /// Zero or negative speed encodes as 0. Otherwise the speed is clamped to 1.5–18 km/h and
        /// mapped to 1..166, where the +1.5 adds 1 plus a half step for rounding. For example, 1.5
        /// becomes 1, 5.0 becomes floor(35 + 1.5) = 36, 5.06 becomes 37, and 18 becomes 166.
        /// </summary>
        public static byte CodificarVelocidadeCenturion200(double velKmh)
        {
            if (velKmh <= 0)
            {
                return 0;
            }
            double clamped = Math.Max(1.5, Math.Min(18.0, velKmh));
            int raw = (int)Math.Floor((clamped - 1.5) * 10.0 + 1.5);
            if (raw < 1) raw = 1;
            if (raw > 166) raw = 166;
            return (byte)raw;
        }

        /// <summary>
        /// Inverse of CodificarVelocidadeCenturion200: 0 means stopped, 1 gives 1.5 km/h, 36 gives
        /// 5.0 km/h, and 166 or above gives 18.0 km/h. The rounding to one decimal removes
        /// floating-point noise from the division.
        /// </summary>
        public static double DecodificarVelocidadeCenturion200(byte b)
        {
            int raw = b;
            if (raw <= 0)
            {
                return 0;
            }
            if (raw > 166)
            {
                raw = 166;
            }
            return Math.Round(1.5 + ((raw - 1) / 10.0), 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The incline is clamped to 0–26 % and counted in half-percent steps (0..52). Whole
        /// percents go out as the value 0..25, half percents as 26 plus the whole part (26..51),
        /// and 26 % as 52. For example, 8 % gives 16 steps and byte 8, while 7.5 % gives 15 steps
        /// and byte 7 + 26 = 33.
        /// </summary>
        public static byte CodificarInclinacaoCenturion200(double incPct)
        {
            double clamped = Math.Max(0.0, Math.Min(26.0, incPct));
            int decidegrees = (int)Math.Round(clamped * 2.0, MidpointRounding.AwayFromZero);
            if (decidegrees < 0) decidegrees = 0;
            if (decidegrees > 52) decidegrees = 52;
            if (decidegrees == 52)
            {
                return 52;
            }
            if (decidegrees % 2 == 0)
            {
                return (byte)(decidegrees / 2);
            }
            return (byte)((decidegrees / 2) + 26);
        }

        /// <summary>
        /// Inverse of the incline encoding: 0..25 are whole percents, 26..51 are (b - 26) + 0.5,
        /// and 52 is 26 %. Any byte above 52 reads as 0. For example, 33 gives 7.5 %.
        /// </summary>
        public static double DecodificarInclinacaoCenturion200(byte b)
        {
            int raw = b;
            if (raw == 52)
            {
                return 26.0;
            }
            if (raw >= 0 && raw <= 25)
            {
                return raw;
            }
            if (raw >= 26 && raw <= 51)
            {
                return (raw - 26) + 0.5;
            }
            return 0;
        }

        /// <summary>
        /// Centurion models get command 0x54 with a zero payload sized to match that model's other
        /// frames (three or four bytes). All Inbramed treadmills and bikes share the single byte
        /// 0xAA. MANUAL and any other normalized name get an empty array.
        /// </summary>
        public static byte[] MontarQuadroParada(string modelo)
        {
            string normalizado = ErgoPCConstants.NormalizeEsteiraModelo(modelo);
            if (normalizado == "CENTURION_200")
            {
                return new byte[] { 0x02, 0x54, 0x00 };
            }
            if (normalizado == "CENTURION_300")
            {
                return new byte[] { 0x02, 0x54, 0x00, 0x00 };
            }
            if (normalizado == "INBRAMED_KT"
                || normalizado == "INBRAMED_ATL"
                || normalizado == "INBRAMED_SUPER_ATL"
                || normalizado == "INBRAMED_CG04"
                || normalizado == "INBRAMED_CG08"
                || normalizado == "INBRAMED_CG12")
            {
                return new byte[] { 0xAA };
            }
            return new byte[] { };
        }

        /// <summary>
        /// Comando TX de carga do cicloergometro (5 bytes).
        /// Carga tipo: A0 30 + 3 digitos W
        /// Torque tipo: A0 31 + 2 digitos (kgfm *10, 00-40) + "0"
        /// </summary>
        public static byte[] MontarQuadroCargaCicloergometro(string modelo, string modoCarga, double cargaWatts, double torqueKgfm)
        {
            var perfil = ObterPerfil(modelo);
            string codigo = perfil.Codigo;
            // The profile is resolved from the model name, so a treadmill name here gets a profile
            // with no positive load or torque limit and falls back to 400 W or 4.0 kgfm below.
            string modo = NormalizeModoCargaCiclo(modoCarga);

            // The torque is clamped to the profile limit, converted to tenths of kgfm and capped
            // at 40. CG08 is sent half that code, using integer division. For example, 2.5 kgfm
            // becomes 25, sent as "250" on CG04 and as 12, i.e. "120", on CG08.
            if (modo == "TORQUE")
            {
                double maxKgfm = perfil.TorqueMaxKgfm > 0 ? perfil.TorqueMaxKgfm : 4.0;
                double clamped = Math.Max(0, Math.Min(maxKgfm, torqueKgfm));
                int codigoTorque = (int)Math.Round(clamped * 10.0, MidpointRounding.AwayFromZero);
                codigoTorque = Math.Max(0, Math.Min(40, codigoTorque));
                int hardwareCode = (codigo == "INBRAMED_CG08") ? (codigoTorque / 2) : codigoTorque;
                string dig = hardwareCode.ToString("00", CultureInfo.InvariantCulture) + "0";
                return new byte[] { 0xA0, 0x31, (byte)dig[0], (byte)dig[1], (byte)dig[2] };
            }

            // CG08 takes half the watts, capped at 400: 650 W becomes "325". Other models take
            // watts directly in three digits, so a CG12 load above 999 W is sent as 999.
            double maxW = perfil.CargaMaxWatts > 0 ? perfil.CargaMaxWatts : 400.0;
            double clampedW = Math.Max(0, Math.Min(maxW, cargaWatts));
            int hardware = (codigo == "INBRAMED_CG08")
                ? Math.Max(0, Math.Min(400, (int)Math.Round(clampedW / 2.0, MidpointRounding.AwayFromZero)))
                : Math.Max(0, Math.Min(999, (int)Math.Round(clampedW, MidpointRounding.AwayFromZero)));
            string digitos = hardware.ToString("000", CultureInfo.InvariantCulture);
            return new byte[] { 0xA0, 0x30, (byte)digitos[0], (byte)digitos[1], (byte)digitos[2] };
        }

        /// <summary>
        /// Decodifica buffer RX do cicloergometro.
        /// Suporta ACK 0x06 e frames 'B' + 6 digitos (3 de RPM, 3 de valor).
        /// </summary>
        public static List<CicloRxFrame> DecodificarRxCicloergometro(
            byte[] rxBuffer,
            string modelo,
            string modoCarga,
            out byte[] restante,
            out int totalAcks)
        {
            // Both out parameters are assigned before the early return, so callers always get a
            // non-null restante.
            var frames = new List<CicloRxFrame>();
            totalAcks = 0;
            restante = new byte[0];

            if (rxBuffer == null || rxBuffer.Length == 0)
            {
                return frames;
            }

            string codigo = ErgoPCConstants.NormalizeEsteiraModelo(modelo);
            // The CG08 doubling mirrors the halving applied when its TX frame is built.
            double fator = (codigo == "INBRAMED_CG08") ? 2.0 : 1.0;
            string modo = NormalizeModoCargaCiclo(modoCarga);

            int i = 0;
            int n = rxBuffer.Length;
            // Scans one byte at a time. Each 0x06 counts as an ACK, and every byte other than 'B'
            // (0x42) is skipped as noise.
            while (i < n)
            {
                byte b = rxBuffer[i];
                if (b == 0x06)
                {
                    totalAcks++;
                    i += 1;
                    continue;
                }
                if (b != 0x42)
                {
                    i += 1;
                    continue;
                }

                // A 'B' with fewer than six bytes after it stops the scan, so those bytes end up
                // in restante rather than being lost.
                if (i + 7 > n)
                {
                    break;
                }

                bool digits = true;
                for (int k = 1; k < 7; k++)
                {
                    byte d = rxBuffer[i + k];
                    if (d < 0x30 || d > 0x39)
                    {
                        digits = false;
                        break;
                    }
                }
                // Only the 'B' is skipped, so a valid frame starting inside the rejected bytes can
                // still be found.
                if (!digits)
                {
                    i += 1;
                    continue;
                }

                // For example, "B060125" in load mode on CG04 gives 60 rpm and 125 W, with torque
                // 125 / (60 * 1.02695) ≈ 2.03 kgfm. In torque mode, "B060200" gives 2.00 kgfm and
                // 2 * 60 * 1.02695 ≈ 123.2 W. The same constant in both branches keeps them
                // inverse to each other.
                string ascii = Encoding.ASCII.GetString(rxBuffer, i, 7);
                int rpm = int.Parse(ascii.Substring(1, 3), CultureInfo.InvariantCulture);
                int valorRaw = int.Parse(ascii.Substring(4, 3), CultureInfo.InvariantCulture);

                double potencia;
                double torque;
                if (modo == "TORQUE")
                {
                    torque = Math.Round((valorRaw / 100.0) * fator, 2, MidpointRounding.AwayFromZero);
                    potencia = Math.Round(torque * rpm * 1.02695, 1, MidpointRounding.AwayFromZero);
                }
                else
                {
                    potencia = Math.Round(valorRaw * fator, 1, MidpointRounding.AwayFromZero);
                    // Zero rpm reports torque 0 instead of dividing by zero.
                    torque = rpm > 0 ? Math.Round(potencia / (rpm * 1.02695), 2, MidpointRounding.AwayFromZero) : 0;
                }

                var f = new CicloRxFrame();
                f.Rpm = rpm;
                f.ValorRaw = valorRaw;
                f.PotenciaWatts = potencia;
                f.TorqueKgfm = torque;
                f.FaixaCadenciaRpm = ClassificarFaixaCadenciaRpm(rpm);
                f.FrameAscii = ascii;
                frames.Add(f);
                i += 7;
            }

            // The loop ends with i below n only after the partial-frame break, so restante holds
            // that unfinished 'B' frame, never more than 64 bytes, and stays empty otherwise.
            if (i < n)
            {
                int restoLen = n - i;
                if (restoLen > 64)
                {
                    i = n - 64;
                    restoLen = 64;
                }
                restante = new byte[restoLen];
                Array.Copy(rxBuffer, i, restante, 0, restoLen);
            }

            return frames;
        }

        public static EsteiraCargaCodificada MontarQuadrosCarga(
            string modelo,
            double velKmh,
            double incPct,
            int? currentInbramedRaw)
        {
            var perfil = ObterPerfil(modelo);
            string codigo = perfil.Codigo;
            // Bike profiles have zero speed and incline limits, so both values clamp to 0 here. No
            // branch below matches a bike code, so bikes get no frames.
            double velClamped = Math.Max(0.0, Math.Min(perfil.VelocidadeMaxKmh, velKmh));
            double incClamped = Math.Max(0.0, Math.Min(perfil.InclinacaoMaxPct, incPct));

            var codificada = new EsteiraCargaCodificada();
            codificada.Quadros = new List<byte[]>();

            // The incline frame is queued before the speed frame. The reported quantized values
            // are decoded from the bytes actually sent. For example, 5.0 km/h at 7.5 % gives 02 52
            // 21 then 02 51 24.
            if (codigo == "CENTURION_200")
            {
                byte velByte = CodificarVelocidadeCenturion200(velClamped);
                byte incByte = CodificarInclinacaoCenturion200(incClamped);
                codificada.Quadros.Add(new byte[] { 0x02, 0x52, incByte });
                codificada.Quadros.Add(new byte[] { 0x02, 0x51, velByte });
                codificada.NovoInbramedRaw = velByte;
                codificada.VelocidadeQuantizadaKmh = DecodificarVelocidadeCenturion200(velByte);
                codificada.InclinacaoQuantizadaPct = DecodificarInclinacaoCenturion200(incByte);
                return codificada;
            }

            // Speed and incline are sent in tenths as 16-bit big-endian values, capped at 180 and
            // 260 to match the profile limits. For example, 12.3 km/h gives 00 7B, and 26 % gives
            // 01 04.
            if (codigo == "CENTURION_300")
            {
                int velRaw = (int)Math.Round(velClamped * 10.0, MidpointRounding.AwayFromZero);
                int incRaw = (int)Math.Round(incClamped * 10.0, MidpointRounding.AwayFromZero);
                velRaw = Math.Max(0, Math.Min(180, velRaw));
                incRaw = Math.Max(0, Math.Min(260, incRaw));
                codificada.Quadros.Add(new byte[] { 0x02, 0x52, (byte)((incRaw >> 8) & 0xFF), (byte)(incRaw & 0xFF) });
                codificada.Quadros.Add(new byte[] { 0x02, 0x51, (byte)((velRaw >> 8) & 0xFF), (byte)(velRaw & 0xFF) });
                codificada.NovoInbramedRaw = velRaw;
                codificada.VelocidadeQuantizadaKmh = Math.Round(velRaw / 10.0, 1, MidpointRounding.AwayFromZero);
                codificada.InclinacaoQuantizadaPct = Math.Round(incRaw / 10.0, 1, MidpointRounding.AwayFromZero);
                return codificada;
            }

            if (codigo == "INBRAMED_KT"
                || codigo == "INBRAMED_ATL"
                || codigo == "INBRAMED_SUPER_ATL")
            {
                // KT counts speed in fifteenths of a km/h, while ATL and Super ATL count in
                // tenths. Each raw cap matches its profile limit: 16 * 15 = 240, 24 * 10 = 240 and
                // 30 * 10 = 300. The incline goes out in half-percent steps, 0..52.
                double velocityFactor = codigo == "INBRAMED_KT" ? 15.0 : 10.0;
                int velocityCap = codigo == "INBRAMED_SUPER_ATL" ? 300 : 240;
                int velTargetRaw = (int)Math.Round(velClamped * velocityFactor, MidpointRounding.AwayFromZero);
                velTargetRaw = Math.Max(0, Math.Min(velocityCap, velTargetRaw));
                int incByte = (int)Math.Round(incClamped * 2.0, MidpointRounding.AwayFromZero);
                incByte = Math.Max(0, Math.Min(52, incByte));

                int frameRaw;
                // With no previous raw value, the target is sent at once. Otherwise the speed
                // moves one raw step per call toward the target: from 50 toward 80, this call
                // sends 51, and the caller passes 51 back next time. The incline is never ramped.
                if (currentInbramedRaw == null)
                {
                    frameRaw = velTargetRaw;
                }
                else
                {
                    int current = Math.Max(0, Math.Min(velocityCap, currentInbramedRaw.Value));
                    if (current < velTargetRaw)
                    {
                        frameRaw = current + 1;
                    }
                    else if (current > velTargetRaw)
                    {
                        frameRaw = current - 1;
                    }
                    else
                    {
                        frameRaw = current;
                    }
                }

                // Super ATL's cap of 300 does not fit in one byte, so its speed goes out as two
                // bytes, high byte first. The other models fit their cap of 240 in a single byte.
                if (codigo == "INBRAMED_SUPER_ATL")
                {
                    codificada.Quadros.Add(new byte[] { 0xA0, (byte)((frameRaw >> 8) & 0xFF), (byte)(frameRaw & 0xFF), (byte)(incByte & 0xFF) });
                }
                else
                {
                    codificada.Quadros.Add(new byte[] { 0xA0, (byte)(frameRaw & 0xFF), (byte)(incByte & 0xFF) });
                }

                codificada.NovoInbramedRaw = frameRaw;
                // The reported speed comes from the step actually sent, not from the target. It is
                // rounded to two decimals because fifteenths are not whole tenths: for example, KT
                // raw 76 gives 5.07 km/h.
                codificada.VelocidadeQuantizadaKmh = Math.Round(frameRaw / velocityFactor, 2, MidpointRounding.AwayFromZero);
                codificada.InclinacaoQuantizadaPct = Math.Round(incByte / 2.0, 1, MidpointRounding.AwayFromZero);
                return codificada;
            }

            // MANUAL and the bike codes end here with no frames, raw 0 and the clamped values
            // rounded to 0.1.
            codificada.NovoInbramedRaw = 0;
            codificada.VelocidadeQuantizadaKmh = Math.Round(velClamped, 1, MidpointRounding.AwayFromZero);
            codificada.InclinacaoQuantizadaPct = Math.Round(incClamped, 1, MidpointRounding.AwayFromZero);
            return codificada;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits separated by single spaces, e.g. { 0x02,
        /// 0x51, 0x24 } gives "02 51 24". Null or empty input gives "".
        /// </summary>
        public static string FormatBytesHex(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
