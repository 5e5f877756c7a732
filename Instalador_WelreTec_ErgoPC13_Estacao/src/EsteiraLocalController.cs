/*
 * Drives one ergometer, either a treadmill or a cycle ergometer as chosen by the model's profile
 * from EsteiraProtocolEngine, through a SerialPort, or simulates it when simulation or the MANUAL
 * model is selected. Every public member takes _sync, so commands, the periodic PassoExecucao tick
 * and telemetry reads from different threads see consistent state; the private *Locked methods
 * expect the caller to already hold it. Conectar must succeed first. Iniciar, DefinirCarga and
 * Parar then set targets and flags, and PassoExecucaoLocked ramps the simulated readings,
 * accumulates time, distance and work, and sends load frames either at once or once per profile
 * interval. Remote JSON commands are deduplicated by sequence number, and ToTelemetryJson reports
 * the whole state.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>
    /// Controle direto da esteira via COM.
    /// </summary>
    public sealed class EsteiraLocalController : IDisposable
    {
        /// <summary>
        /// Single lock guarding every field, the port included. Monitor lets the owning thread
        /// re-enter it, so public methods can call each other while holding it, as DefinirCarga
        /// does with Parar.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Monotonic time base for dt between steps and for the transmit interval; all millisecond
        /// values stored below are relative to this instance's construction.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// Null when simulated, MANUAL or closed; created in Conectar and closed and disposed only
        /// in CloseLocked.
        /// </summary>
        private SerialPort _port;
        private bool _conectada;
        /// <summary>
        /// When true, no bytes are written and PassoExecucaoLocked ramps the readings itself.
        /// </summary>
        private bool _simulada;
        private string _modelo = ErgoPCConstants.DefaultEsteiraModelo;
        private string _portaCom = "";
        /// <summary>
        /// Values set by this class: DESCONECTADA, PARADA, EM_MARCHA, DESACELERANDO and EMERGENCIA.
        /// </summary>
        private string _estado = "DESCONECTADA";

        /// <summary>
        /// Alvo fields hold requested targets. Atual fields hold what is reported: ramped toward
        /// the target in simulation, set from the encoder's quantized values for a real treadmill,
        /// or taken from decoded receive frames for a real cycle ergometer.
        /// </summary>
        private double _velocidadeAlvoKmh;
        private double _velocidadeAtualKmh;
        private double _inclinacaoAlvoPct;
        private double _inclinacaoAtualPct;
        private bool _emMarcha;
        private bool _emergenciaAtiva;
        private string _motivoEmergencia = "";
        /// <summary>
        /// Accumulated only in PassoExecucaoLocked and reset only in Conectar, so they survive
        /// Parar, emergencies and Close.
        /// </summary>
        private double _distanciaMetros;
        private double _tempoMarchaSeg;

        private string _tipoErgometro = "ESTEIRA";
        /// <summary>
        /// Either CARGA (watts target) or TORQUE (kgfm target); decides which target the simulation
        /// ramps and which one the other is derived from.
        /// </summary>
        private string _modoCargaCiclo = "CARGA";
        private double _cargaAlvoWatts;
        private double _cargaAtualWatts;
        private double _torqueAlvoKgfm;
        private double _torqueAtualKgfm;
        /// <summary>
        /// _rpmAlvo is only reset to 60 and reported; _rpmSimulado is the cadence the simulation
        /// ramps toward and the reference used to turn watts into torque.
        /// </summary>
        private double _rpmAlvo = 60.0;
        private double _rpmSimulado = 60.0;
        private double _rpmAtual;
        private string _faixaCadenciaRpm = "PARADO";
        private double _trabalhoAcumuladoKj;
        private double _metsEstimados = 1.0;
        /// <summary>
        /// Keeps bytes of partial cycle-ergometer frames between reads; the decoder hands back the
        /// undecoded tail, which is stored here again.
        /// </summary>
        private readonly List<byte> _rxCicloBuf = new List<byte>(128);
        /// <summary>
        /// Count of decoded cycle frames; while it is still zero on a real device, the transmit
        /// path copies targets into the reported readings.
        /// </summary>
        private long _rxFramesCiclo;

        /// <summary>
        /// Last raw value returned by the encoder for the INBRAMED models, fed back into the next
        /// encoding; zeroed whenever the machine stops, closes or enters emergency.
        /// </summary>
        private int _currentInbramedRaw;
        /// <summary>
        /// Edge flag: false whenever the machine is not running, so the first transmitting step
        /// after a start can be told apart.
        /// </summary>
        private bool _emMarchaAnterior;
        /// <summary>
        /// Makes the next running step transmit regardless of the interval; set by every command
        /// that changes targets.
        /// </summary>
        private bool _precisaTxImediato;
        private long _ultimoTxCicloMs;
        private long _ultimoTickMs;

        /// <summary>
        /// Diagnostic counters and last frames, all reported in telemetry and reset only by
        /// Conectar.
        /// </summary>
        private long _txFrames;
        private long _rxAcks;
        private long _rxNaks;
        /// <summary>
        /// True when a write found no bytes waiting right afterwards; cleared as soon as any
        /// received byte is processed.
        /// </summary>
        private bool _semEcoRx;
        private string _ultimoTxHex = "";
        private string _ultimoRxHex = "";
        private string _ultimoErro = "";
        /// <summary>
        /// Highest cmd_seq accepted so far; equal or lower sequences are refused.
        /// </summary>
        private int _ultimoCmdSeqAplicado;

        /// <summary>
        /// Each property reads its field under _sync, so a value is never read halfway through a
        /// command or a step.
        /// </summary>
        public bool Conectada
        {
            get { lock (_sync) return _conectada; }
        }

        public bool EmMarcha
        {
            get { lock (_sync) return _emMarcha; }
        }

        public bool EmergenciaAtiva
        {
            get { lock (_sync) return _emergenciaAtiva; }
        }

        public string Estado
        {
            get { lock (_sync) return _estado; }
        }

        public string Modelo
        {
            get { lock (_sync) return _modelo; }
        }

        public string TipoErgometro
        {
            get { lock (_sync) return _tipoErgometro; }
        }

        /// <summary>
        /// Worked out from the model code on every read, not from _tipoErgometro.
        /// </summary>
        public bool EhCicloergometro
        {
            get { lock (_sync) return EsteiraProtocolEngine.EhCicloergometro(_modelo); }
        }

        public string ModoCargaCiclo
        {
            get { lock (_sync) return _modoCargaCiclo; }
        }

        public double CargaAtualWatts
        {
            get { lock (_sync) return _cargaAtualWatts; }
        }

        public double TorqueAtualKgfm
        {
            get { lock (_sync) return _torqueAtualKgfm; }
        }

        public double RpmAtual
        {
            get { lock (_sync) return _rpmAtual; }
        }

        public string FaixaCadenciaRpm
        {
            get { lock (_sync) return _faixaCadenciaRpm; }
        }

        public string UltimoTxHex
        {
            get { lock (_sync) return _ultimoTxHex; }
        }

        public int UltimoCmdSeqAplicado
        {
            get { lock (_sync) return _ultimoCmdSeqAplicado; }
        }

        public double VelocidadeAtualKmh
        {
            get { lock (_sync) return _velocidadeAtualKmh; }
        }

        public double InclinacaoAtualPct
        {
            get { lock (_sync) return _inclinacaoAtualPct; }
        }

        /// <summary>
        /// Replaces any earlier connection: the old port is closed without a stop frame, then every
        /// target, reading, counter and the command sequence are reset before the new port opens.
        /// Returns false with erro set when a real port is needed but no name was given, or when
        /// opening throws; _ultimoErro mirrors the message. Simulated and MANUAL connections never
        /// open a port and always succeed.
        /// </summary>
        public bool Conectar(string modelo, string portaCom, bool simular, out string erro)
        {
            lock (_sync)
            {
                CloseLocked(false);
                erro = "";
                // The profile's Codigo becomes _modelo, so later checks such as "MANUAL" or
                // "CENTURION_200" compare against the profile code, not the caller's string.
                EsteiraProtocolProfile perfil = EsteiraProtocolEngine.ObterPerfil(modelo);
                string portaNorm = ErgoPCConstants.NormalizePortaCom(portaCom);
                _modelo = perfil.Codigo;
                _tipoErgometro = string.IsNullOrEmpty(perfil.TipoErgometro)
                    ? "ESTEIRA"
                    : perfil.TipoErgometro;
                _simulada = simular;
                _portaCom = portaNorm;
                _velocidadeAlvoKmh = 0;
                _velocidadeAtualKmh = 0;
                _inclinacaoAlvoPct = 0;
                _inclinacaoAtualPct = 0;
                _modoCargaCiclo = "CARGA";
                _cargaAlvoWatts = 0;
                _cargaAtualWatts = 0;
                _torqueAlvoKgfm = 0;
                _torqueAtualKgfm = 0;
                _rpmAtual = 0;
                _rpmAlvo = 60.0;
                _rpmSimulado = 60.0;
                _faixaCadenciaRpm = "PARADO";
                _trabalhoAcumuladoKj = 0;
                _metsEstimados = 1.0;
                _rxFramesCiclo = 0;
                _rxCicloBuf.Clear();
                _distanciaMetros = 0;
                _tempoMarchaSeg = 0;
                _currentInbramedRaw = 0;
                _emMarcha = false;
                _emMarchaAnterior = false;
                _emergenciaAtiva = false;
                _motivoEmergencia = "";
                _precisaTxImediato = false;
                _txFrames = 0;
                _rxAcks = 0;
                _rxNaks = 0;
                _semEcoRx = false;
                _ultimoTxHex = "";
                _ultimoRxHex = "";
                _ultimoErro = "";
                _ultimoCmdSeqAplicado = 0;
                // Sets the tick baseline now, so the first step measures from the connection
                // rather than from construction or an earlier session.
                _ultimoTickMs = _clock.ElapsedMilliseconds;
                // Zero makes the first interval-gated send after connecting compare against clock
                // start, not against a send from an earlier session.
                _ultimoTxCicloMs = 0;

                if (!simular && _modelo != "MANUAL")
                {
                    if (string.IsNullOrEmpty(portaNorm))
                    {
                        _conectada = false;
                        _estado = "DESCONECTADA";
                        erro = "Porta COM do ergometro nao informada para modelo " + _modelo + ".";
                        _ultimoErro = erro;
                        return false;
                    }
                    try
                    {
                        // Eight data bits, one stop bit and no handshake. Parity is Even only when
                        // the profile's Paridade is exactly "E"; any other value gives None.
                        SerialPort sp = new SerialPort(
                            portaNorm,
                            perfil.BaudRate,
                            perfil.Paridade == "E"
                                ? Parity.Even : Parity.None,
                            8,
                            StopBits.One);
                        sp.Handshake = Handshake.None;
                        sp.DtrEnable = perfil.Dtr;
                        sp.RtsEnable = perfil.Rts;
                        // These timeouts bound how long a read or write can block while _sync is
                        // held; reads in this class happen only after BytesToRead reports data.
                        sp.ReadTimeout = 50;
                        sp.WriteTimeout = 250;
                        sp.Open();
                        // Drops bytes left from before this connection so they are not decoded as
                        // a reply; a failure here is ignored because the port is already open.
                        try { sp.DiscardInBuffer(); sp.DiscardOutBuffer(); } catch { }
                        _port = sp;
                    }
                    catch (Exception ex)
                    {
                        // On failure no port is kept and the state stays DESCONECTADA with the
                        // exception message as the error.
                        _conectada = false;
                        _estado = "DESCONECTADA";
                        erro = ex.Message;
                        _ultimoErro = erro;
                        return false;
                    }
                }

                // Reached by simulated, MANUAL and successfully opened connections alike.
                _conectada = true;
                _estado = "PARADA";
                return true;
            }
        }

        public void Close(bool enviarParada)
        {
            lock (_sync)
            {
                CloseLocked(enviarParada);
            }
        }

        /// <summary>
        /// Caller holds _sync. With enviarParada, a stop goes out through the normal transmit path
        /// only when something is moving. Then, if the port is open, the zero-load frame (cycle
        /// ergometers) and the stop frame are written directly, flushed and followed by a 30 ms
        /// pause before Close. Write failures are swallowed so closing always finishes. Motion
        /// targets and readings are zeroed, but inclination, the accumulators and the emergency
        /// flag are kept.
        /// </summary>
        private void CloseLocked(bool enviarParada)
        {
            // The _conectada check means that closing an already closed instance only repeats the
            // field resets.
            if (enviarParada && _conectada &&
                (_emMarcha || _velocidadeAtualKmh > 0 || _cargaAtualWatts > 0))
            {
                TransmitirParadaLocked();
            }

            if (_port != null)
            {
                if (enviarParada)
                {
                    try
                    {
                        if (_port.IsOpen)
                        {
                            if (EsteiraProtocolEngine.EhCicloergometro(_modelo))
                            {
                                byte[] pktZero = EsteiraProtocolEngine.MontarQuadroCargaCicloergometro(
                                    _modelo,
                                    "CARGA",
                                    0,
                                    0);
                                _port.Write(pktZero, 0, pktZero.Length);
                            }
                            byte[] pkt = EsteiraProtocolEngine.MontarQuadroParada(_modelo);
                            if (pkt.Length > 0)
                            {
                                _port.Write(pkt, 0, pkt.Length);
                                _port.BaseStream.Flush();
                                // The pause comes after Flush and before Close, so the port stays
                                // open for 30 ms after the last write.
                                Thread.Sleep(30);
                            }
                        }
                    }
                    catch { }
                }
                // Each cleanup step has its own try, so a throwing Close still leads to Dispose
                // and to clearing the field.
                try { if (_port.IsOpen) _port.Close(); } catch { }
                try { _port.Dispose(); } catch { }
                _port = null;
            }
            _conectada = false;
            _emMarcha = false;
            _emMarchaAnterior = false;
            _velocidadeAlvoKmh = 0;
            _velocidadeAtualKmh = 0;
            _cargaAlvoWatts = 0;
            _cargaAtualWatts = 0;
            _torqueAlvoKgfm = 0;
            _torqueAtualKgfm = 0;
            _rpmAtual = 0;
            _faixaCadenciaRpm = "PARADO";
            _currentInbramedRaw = 0;
            _estado = "DESCONECTADA";
        }

        /// <summary>
        /// Treadmill-style start with no cycle load, torque, mode or cadence given.
        /// </summary>
        public bool Iniciar(double? velocidadeKmh, double? inclinacaoPct, bool resetarEmergencia)
        {
            return Iniciar(velocidadeKmh, inclinacaoPct, resetarEmergencia, null, null, null, null);
        }

        /// <summary>
        /// Returns false when disconnected, or when an emergency is active and resetarEmergencia is
        /// false; otherwise it clears the emergency, sets clamped targets, marks the machine
        /// running and runs one forced step, so the first frame is sent before returning. Cycle
        /// ergometers ignore speed and inclination and zero those targets; treadmills ignore load,
        /// torque, mode and cadence.
        /// </summary>
        public bool Iniciar(
            double? velocidadeKmh,
            double? inclinacaoPct,
            bool resetarEmergencia,
            double? cargaWatts,
            double? torqueKgfm,
            string modoCargaCiclo,
            double? rpmSimulado)
        {
            lock (_sync)
            {
                if (!_conectada)
                {
                    return false;
                }
                if (_emergenciaAtiva)
                {
                    if (!resetarEmergencia)
                    {
                        return false;
                    }
                    _emergenciaAtiva = false;
                    _motivoEmergencia = "";
                }

                EsteiraProtocolProfile perfil = EsteiraProtocolEngine.ObterPerfil(_modelo);
                if (EsteiraProtocolEngine.EhCicloergometro(_modelo))
                {
                    // Mode choice: an explicit argument wins; otherwise a torque-only request
                    // means TORQUE; otherwise the previous mode is kept. For example, torque 1.2
                    // with no watts and no mode starts in TORQUE.
                    string modoCiclo = EsteiraProtocolEngine.NormalizeModoCargaCiclo(
                        !string.IsNullOrEmpty(modoCargaCiclo)
                            ? modoCargaCiclo
                            : (torqueKgfm.HasValue && !cargaWatts.HasValue
                                ? "TORQUE"
                                : _modoCargaCiclo));
                    _modoCargaCiclo = modoCiclo;

                    if (rpmSimulado.HasValue)
                    {
                        // Cadence is clamped to 0..150, so 200 becomes 150 and -5 becomes 0. A
                        // stored value of 0 or less is put back to 60 when no cadence is given, so
                        // the watts/torque conversion has a cadence to use.
                        _rpmSimulado = Math.Max(0, Math.Min(150.0, rpmSimulado.Value));
                    }
                    else if (_rpmSimulado <= 0)
                    {
                        _rpmSimulado = 60.0;
                    }

                    // A profile limit of 0 or less counts as unset and falls back to 5 W, 400 W or
                    // 4 kgfm.
                    double cargaMinMarcha = perfil.CargaMinMarchaWatts > 0 ? perfil.CargaMinMarchaWatts : 5.0;
                    double cargaMax = perfil.CargaMaxWatts > 0 ? perfil.CargaMaxWatts : 400.0;
                    double torqueMax = perfil.TorqueMaxKgfm > 0 ? perfil.TorqueMaxKgfm : 4.0;

                    if (modoCiclo == "TORQUE")
                    {
                        // Torque defaults to the previous target when it is positive, else 0.5; it
                        // is then clamped to 0.1..torqueMax and rounded to 2 decimals.
                        double tq = torqueKgfm.HasValue
                            ? torqueKgfm.Value
                            : (_torqueAlvoKgfm > 0 ? _torqueAlvoKgfm : 0.5);
                        _torqueAlvoKgfm = Math.Round(Math.Max(0.1, Math.Min(torqueMax, tq)), 2, MidpointRounding.AwayFromZero);
                        double rpmRef = _rpmAtual > 0 ? _rpmAtual : _rpmSimulado;
                        // Watts come from torque × cadence × 1.02695, using the measured rpm when
                        // known and the simulated one otherwise: 1.5 × 60 × 1.02695 = 92.4255,
                        // stored as 92.4 W.
                        _cargaAlvoWatts = Math.Round(_torqueAlvoKgfm * rpmRef * 1.02695, 1, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // A missing or non-positive load becomes 25 W before clamping; with the
                        // default limits, 500 becomes 400 and 2 becomes 5.
                        double c = cargaWatts.HasValue ? cargaWatts.Value : 25.0;
                        if (c <= 0)
                        {
                            c = 25.0;
                        }
                        _cargaAlvoWatts = Math.Round(Math.Max(cargaMinMarcha, Math.Min(cargaMax, c)), 1, MidpointRounding.AwayFromZero);
                        // Torque is derived at the simulated cadence, which is floored at 1 rpm so
                        // the divisor is never zero: 100 / (60 × 1.02695) = 1.6229, stored as 1.62
                        // kgfm.
                        _torqueAlvoKgfm = Math.Round(
                            _cargaAlvoWatts / (Math.Max(1.0, _rpmSimulado) * 1.02695),
                            2,
                            MidpointRounding.AwayFromZero);
                    }

                    _velocidadeAlvoKmh = 0;
                    _inclinacaoAlvoPct = 0;
                    _emMarcha = true;
                    _estado = "EM_MARCHA";
                    _precisaTxImediato = true;
                    // _precisaTxImediato plus forcarTx makes this step transmit even if the
                    // interval has not passed.
                    PassoExecucaoLocked(null, true);
                    return true;
                }

                // Profile minimum, or 1.5 when the profile gives none; used only as the default
                // when no positive speed is requested. The clamp below uses the profile's value
                // directly.
                double vMin = perfil.VelocidadeMinMarchaKmh > 0 ? perfil.VelocidadeMinMarchaKmh : 1.5;
                double alvo = velocidadeKmh.HasValue ? velocidadeKmh.Value : vMin;
                if (alvo <= 0) alvo = vMin;
                // Clamped to the profile range and rounded to 2 decimals; if VelocidadeMaxKmh were
                // 18, a request of 25 becomes 18.
                _velocidadeAlvoKmh = Math.Round(Math.Max(perfil.VelocidadeMinMarchaKmh, Math.Min(perfil.VelocidadeMaxKmh, alvo)), 2, MidpointRounding.AwayFromZero);
                // Without an inclination argument the previous target stays, including one kept
                // from before a Parar(false).
                if (inclinacaoPct.HasValue)
                {
                    _inclinacaoAlvoPct = Math.Round(Math.Max(0, Math.Min(perfil.InclinacaoMaxPct, inclinacaoPct.Value)), 1, MidpointRounding.AwayFromZero);
                }
                _emMarcha = true;
                _estado = "EM_MARCHA";
                _precisaTxImediato = true;
                PassoExecucaoLocked(null, true);
                return true;
            }
        }

        /// <summary>
        /// Treadmill-style adjustment with no cycle load, torque, mode or cadence given.
        /// </summary>
        public bool DefinirCarga(double? velocidadeKmh, double? inclinacaoPct, bool iniciarSeParada)
        {
            return DefinirCarga(velocidadeKmh, inclinacaoPct, iniciarSeParada, null, null, null, null);
        }

        /// <summary>
        /// Changes targets while running, or stores them while stopped. Refuses only when
        /// disconnected or in emergency. A zero or negative speed, load or torque turns into
        /// Parar(false) and still returns true. The machine is started only when iniciarSeParada is
        /// true and a speed (treadmill) or a load or torque (cycle) was given. A forced step runs
        /// only when the machine is running afterwards.
        /// </summary>
        public bool DefinirCarga(
            double? velocidadeKmh,
            double? inclinacaoPct,
            bool iniciarSeParada,
            double? cargaWatts,
            double? torqueKgfm,
            string modoCargaCiclo,
            double? rpmSimulado)
        {
            lock (_sync)
            {
                if (!_conectada || _emergenciaAtiva)
                {
                    return false;
                }
                EsteiraProtocolProfile perfil = EsteiraProtocolEngine.ObterPerfil(_modelo);

                if (EsteiraProtocolEngine.EhCicloergometro(_modelo))
                {
                    // Mode rules differ from Iniciar: supplying only watts switches to CARGA and
                    // only torque switches to TORQUE; both or neither keep the current mode unless
                    // a mode is named.
                    if (!string.IsNullOrEmpty(modoCargaCiclo))
                    {
                        _modoCargaCiclo = EsteiraProtocolEngine.NormalizeModoCargaCiclo(modoCargaCiclo);
                    }
                    else if (torqueKgfm.HasValue && !cargaWatts.HasValue)
                    {
                        _modoCargaCiclo = "TORQUE";
                    }
                    else if (cargaWatts.HasValue && !torqueKgfm.HasValue)
                    {
                        _modoCargaCiclo = "CARGA";
                    }

                    if (rpmSimulado.HasValue)
                    {
                        _rpmSimulado = Math.Max(0, Math.Min(150.0, rpmSimulado.Value));
                    }

                    double cargaMinMarcha = perfil.CargaMinMarchaWatts > 0 ? perfil.CargaMinMarchaWatts : 5.0;
                    double cargaMax = perfil.CargaMaxWatts > 0 ? perfil.CargaMaxWatts : 400.0;
                    double torqueMax = perfil.TorqueMaxKgfm > 0 ? perfil.TorqueMaxKgfm : 4.0;

                    // The torque branch needs both TORQUE mode and a torque value. With TORQUE
                    // named explicitly but only watts given, the watts branch runs and the torque
                    // target is derived from it, while the mode stays TORQUE.
                    if (_modoCargaCiclo == "TORQUE"
                        && torqueKgfm.HasValue)
                    {
                        double tq = torqueKgfm.Value;
                        if (tq <= 0)
                        {
                            // Parar takes _sync again on the same thread; returning true reports
                            // the request as handled.
                            Parar(false);
                            return true;
                        }
                        _torqueAlvoKgfm = Math.Round(Math.Max(0.1, Math.Min(torqueMax, tq)), 2, MidpointRounding.AwayFromZero);
                        double rpmRef = _rpmAtual > 0 ? _rpmAtual : _rpmSimulado;
                        // Same conversion as in Iniciar: torque × reference rpm × 1.02695, rounded
                        // to 1 decimal.
                        _cargaAlvoWatts = Math.Round(_torqueAlvoKgfm * rpmRef * 1.02695, 1, MidpointRounding.AwayFromZero);
                    }
                    else if (cargaWatts.HasValue)
                    {
                        double c = cargaWatts.Value;
                        if (c <= 0)
                        {
                            Parar(false);
                            return true;
                        }
                        _cargaAlvoWatts = Math.Round(Math.Max(cargaMinMarcha, Math.Min(cargaMax, c)), 1, MidpointRounding.AwayFromZero);
                        _torqueAlvoKgfm = Math.Round(
                            _cargaAlvoWatts / (Math.Max(1.0, _rpmSimulado) * 1.02695),
                            2,
                            MidpointRounding.AwayFromZero);
                    }

                    // Only a load or torque value can start a stopped cycle ergometer; a mode or
                    // cadence change alone just flags a send for the next running step.
                    if ((cargaWatts.HasValue || torqueKgfm.HasValue))
                    {
                        if (iniciarSeParada && !_emMarcha)
                        {
                            _emMarcha = true;
                            _estado = "EM_MARCHA";
                        }
                    }

                    _precisaTxImediato = true;
                    if (_emMarcha)
                    {
                        PassoExecucaoLocked(null, true);
                    }
                    return true;
                }

                // The inclination target is stored even while stopped, and a simulated stopped
                // treadmill still ramps toward it in later steps.
                if (inclinacaoPct.HasValue)
                {
                    _inclinacaoAlvoPct = Math.Round(Math.Max(0, Math.Min(perfil.InclinacaoMaxPct, inclinacaoPct.Value)), 1, MidpointRounding.AwayFromZero);
                }
                if (velocidadeKmh.HasValue)
                {
                    double v = velocidadeKmh.Value;
                    if (v <= 0)
                    {
                        Parar(false);
                        return true;
                    }
                    // Stopped and not allowed to start: the clamped target is stored and nothing
                    // is flagged for sending; a later Iniciar replaces it with its own argument or
                    // vMin.
                    if (!_emMarcha && !iniciarSeParada)
                    {
                        _velocidadeAlvoKmh = Math.Round(Math.Max(perfil.VelocidadeMinMarchaKmh, Math.Min(perfil.VelocidadeMaxKmh, v)), 2, MidpointRounding.AwayFromZero);
                        return true;
                    }
                    _velocidadeAlvoKmh = Math.Round(Math.Max(perfil.VelocidadeMinMarchaKmh, Math.Min(perfil.VelocidadeMaxKmh, v)), 2, MidpointRounding.AwayFromZero);
                    _emMarcha = true;
                    _estado = "EM_MARCHA";
                }
                // An inclination-only change while running also reaches here and is sent at once.
                _precisaTxImediato = true;
                if (_emMarcha)
                {
                    PassoExecucaoLocked(null, true);
                }
                return true;
            }
        }

        /// <summary>
        /// Does nothing when disconnected. Clears targets and the running flag and sends zero-load
        /// and stop frames at once. A simulated machine still moving enters DESACELERANDO and is
        /// ramped down by later steps; otherwise the readings are zeroed and the stop is reported
        /// straight away. The inclination target, and a real treadmill's inclination reading, are
        /// zeroed only when zerarInclinacao is true. The emergency flag is left alone, so the state
        /// becomes EMERGENCIA when it is set.
        /// </summary>
        public void Parar(bool zerarInclinacao)
        {
            lock (_sync)
            {
                if (!_conectada)
                {
                    return;
                }
                _emMarcha = false;
                _emMarchaAnterior = false;
                _velocidadeAlvoKmh = 0;
                _cargaAlvoWatts = 0;
                _torqueAlvoKgfm = 0;
                if (zerarInclinacao)
                {
                    _inclinacaoAlvoPct = 0;
                }
                // The next start encodes INBRAMED frames from raw 0.
                _currentInbramedRaw = 0;
                TransmitirParadaLocked();
                if (EsteiraProtocolEngine.EhCicloergometro(_modelo))
                {
                    // The 0.5 thresholds match the ones PassoExecucaoLocked uses to end the
                    // coast-down.
                    if (_simulada && (_cargaAtualWatts > 0.5 || _rpmAtual > 0.5))
                    {
                        _estado = "DESACELERANDO";
                    }
                    else
                    {
                        _cargaAtualWatts = 0;
                        _torqueAtualKgfm = 0;
                        _estado = _emergenciaAtiva ? "EMERGENCIA" : "PARADA";
                    }
                }
                else if (_simulada && _velocidadeAtualKmh > 0.05)
                {
                    // Above 0.05 km/h a simulated belt still coasts; at or below it, the belt is
                    // treated as already stopped.
                    _estado = "DESACELERANDO";
                }
                else
                {
                    _velocidadeAtualKmh = 0;
                    if (zerarInclinacao)
                    {
                        _inclinacaoAtualPct = 0;
                    }
                    _estado = _emergenciaAtiva ? "EMERGENCIA" : "PARADA";
                }
            }
        }

        /// <summary>
        /// Works even when disconnected: every target and reading, the inclination target included,
        /// is zeroed at once with no simulated deceleration, and the state becomes EMERGENCIA; stop
        /// frames go out only when connected. A blank reason gets a default text and any other is
        /// trimmed. The flag stays until ResetarEmergencia or Iniciar with resetarEmergencia, and
        /// DefinirCarga refuses while it is set.
        /// </summary>
        public void AcionarEmergencia(string motivo)
        {
            lock (_sync)
            {
                _emergenciaAtiva = true;
                _motivoEmergencia = string.IsNullOrEmpty(motivo) ? "Parada de emergencia" : motivo.Trim();
                _emMarcha = false;
                _emMarchaAnterior = false;
                _velocidadeAlvoKmh = 0;
                _velocidadeAtualKmh = 0;
                _inclinacaoAlvoPct = 0;
                _cargaAlvoWatts = 0;
                _cargaAtualWatts = 0;
                _torqueAlvoKgfm = 0;
                _torqueAtualKgfm = 0;
                _rpmAtual = 0;
                _faixaCadenciaRpm = "PARADO";
                _currentInbramedRaw = 0;
                _estado = "EMERGENCIA";
                if (_conectada)
                {
                    TransmitirParadaLocked();
                }
            }
        }

        /// <summary>
        /// Only clears the flag and reason and sets the state; nothing is started or sent, so
        /// running again needs Iniciar.
        /// </summary>
        public void ResetarEmergencia()
        {
            lock (_sync)
            {
                _emergenciaAtiva = false;
                _motivoEmergencia = "";
                _estado = _conectada ? "PARADA" : "DESCONECTADA";
            }
        }

        /// <summary>
        /// The periodic tick. Ramps, accumulators, interval-based sends and reading of pending
        /// bytes all advance only when this runs, with dt measured from the previous step.
        /// </summary>
        public void PassoExecucao()
        {
            lock (_sync)
            {
                PassoExecucaoLocked(null, false);
            }
        }

        /// <summary>
        /// dtOverride replaces the measured interval and skips its 0..0.5 s clamp; forcarTx
        /// bypasses the interval check.
        /// </summary>
        public void PassoExecucao(double? dtOverride, bool forcarTx)
        {
            lock (_sync)
            {
                PassoExecucaoLocked(dtOverride, forcarTx);
            }
        }

        /// <summary>
        /// Reads whatever is waiting without blocking, at most 128 bytes per call; any surplus
        /// stays in the driver buffer for a later step. Errors are only recorded in _ultimoErro.
        /// </summary>
        private void LerRxPendenteLocked()
        {
            if (_simulada || _modelo == "MANUAL")
            {
                return;
            }
            if (_port == null || !_port.IsOpen)
            {
                return;
            }
            try
            {
                int avail = _port.BytesToRead;
                if (avail <= 0)
                {
                    return;
                }
                int cap = Math.Min(128, avail);
                byte[] rx = new byte[cap];
                int got = _port.Read(rx, 0, cap);
                if (got > 0)
                {
                    byte[] slice = new byte[got];
                    Array.Copy(rx, 0, slice, 0, got);
                    ProcessarRxLocked(slice);
                }
            }
            catch (Exception ex)
            {
                _ultimoErro = ex.Message;
            }
        }

        /// <summary>
        /// Stores the received bytes in hex and updates counters. Cycle ergometers append to
        /// _rxCicloBuf so frames split across reads can still be decoded; the decoder's undecoded
        /// tail is put back, and only the newest complete frame updates cadence, band, power and
        /// torque. Treadmills count 0x06 bytes as acks, while cycle acks come from the decoder.
        /// Every 0x15 byte counts as a nak for both kinds.
        /// </summary>
        private void ProcessarRxLocked(byte[] slice)
        {
            if (slice == null || slice.Length == 0)
            {
                return;
            }
            _semEcoRx = false;
            _ultimoRxHex = EsteiraProtocolEngine.FormatBytesHex(slice);
            if (EsteiraProtocolEngine.EhCicloergometro(_modelo))
            {
                _rxCicloBuf.AddRange(slice);
                byte[] restoRx;
                int acksExtras;
                List<CicloRxFrame> quadros = EsteiraProtocolEngine.DecodificarRxCicloergometro(
                    _rxCicloBuf.ToArray(),
                    _modelo,
                    _modoCargaCiclo,
                    out restoRx,
                    out acksExtras);
                _rxCicloBuf.Clear();
                if (restoRx != null && restoRx.Length > 0)
                {
                    _rxCicloBuf.AddRange(restoRx);
                }
                _rxAcks += acksExtras;
                if (quadros.Count > 0)
                {
                    _rxFramesCiclo += quadros.Count;
                    // The last frame wins; earlier frames in the same batch only raise the frame
                    // count.
                    CicloRxFrame fr = quadros[quadros.Count - 1];
                    _rpmAtual = fr.Rpm;
                    _faixaCadenciaRpm = fr.FaixaCadenciaRpm;
                    _cargaAtualWatts = fr.PotenciaWatts;
                    _torqueAtualKgfm = fr.TorqueKgfm;
                }
            }
            else
            {
                for (int i = 0; i < slice.Length; i++)
                {
                    if (slice[i] == 0x06)
                    {
                        _rxAcks++;
                    }
                }
            }
            for (int i = 0; i < slice.Length; i++)
            {
                if (slice[i] == 0x15)
                {
                    _rxNaks++;
                }
            }
        }

        /// <summary>
        /// One step, in this order: measure dt, read pending bytes, advance simulated readings, add
        /// to time, distance and work, then transmit if running. A stopped machine or an active
        /// emergency returns before transmission, so nothing is sent periodically then. Sending is
        /// gated by the profile's IntervaloCicloMs unless forcarTx or _precisaTxImediato is set.
        /// </summary>
        private void PassoExecucaoLocked(double? dtOverride, bool forcarTx)
        {
            if (!_conectada)
            {
                return;
            }
            long nowMs = _clock.ElapsedMilliseconds;
            // The measured dt is clamped to 0..0.5 s, so a long pause cannot cause a large jump:
            // 2000 ms since the last step counts as 0.5 s, and 120 ms counts as 0.12 s.
            double dt = dtOverride.HasValue
                ? dtOverride.Value
                : Math.Max(0.0, Math.Min(0.5, (nowMs - _ultimoTickMs) / 1000.0));
            _ultimoTickMs = nowMs;
            // Receiving comes first, so device readings and ack counts are current before
            // accumulation and before this step's send.
            LerRxPendenteLocked();

            bool ciclo = EsteiraProtocolEngine.EhCicloergometro(_modelo);

            // MANUAL uses the same simulated readings as simulation.
            if (_simulada
                || _modelo == "MANUAL")
            {
                if (_emergenciaAtiva)
                {
                    _velocidadeAtualKmh = 0;
                    _inclinacaoAtualPct = 0;
                    _cargaAtualWatts = 0;
                    _torqueAtualKgfm = 0;
                    _rpmAtual = 0;
                    _faixaCadenciaRpm = "PARADO";
                    _estado = "EMERGENCIA";
                }
                else if (ciclo)
                {
                    if (_emMarcha)
                    {
                        // Cadence ramps at 80 rpm per second; with dt 0.25 each step moves 20 rpm,
                        // so 0 reaches 60 in three steps.
                        double rpmAlvo = _rpmSimulado > 0 ? _rpmSimulado : 60.0;
                        double passoRpmSeg = 80.0;
                        double maxStepRpm = passoRpmSeg * dt;
                        double dr = rpmAlvo - _rpmAtual;
                        _rpmAtual = Math.Round(
                            Math.Abs(dr) <= maxStepRpm ? rpmAlvo : _rpmAtual + (dr > 0 ? maxStepRpm : -maxStepRpm),
                            1,
                            MidpointRounding.AwayFromZero);

                        // TORQUE ramps torque at 2 kgfm/s and derives watts from it; CARGA ramps
                        // watts at 90 W/s and derives torque from the current rpm (0 while rpm is
                        // 0). With dt 0.5, watts go 0 → 45 → 90 → 100 toward a 100 W target.
                        if (_modoCargaCiclo == "TORQUE")
                        {
                            double tqStepSeg = 2.0;
                            double tqStep = tqStepSeg * dt;
                            double dTq = _torqueAlvoKgfm - _torqueAtualKgfm;
                            _torqueAtualKgfm = Math.Round(
                                Math.Abs(dTq) <= tqStep ? _torqueAlvoKgfm : _torqueAtualKgfm + (dTq > 0 ? tqStep : -tqStep),
                                2,
                                MidpointRounding.AwayFromZero);
                            _cargaAtualWatts = Math.Round(
                                _torqueAtualKgfm * _rpmAtual * 1.02695,
                                1,
                                MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            double passoWSeg = 90.0;
                            double maxStepW = passoWSeg * dt;
                            double dw = _cargaAlvoWatts - _cargaAtualWatts;
                            _cargaAtualWatts = Math.Round(
                                Math.Abs(dw) <= maxStepW ? _cargaAlvoWatts : _cargaAtualWatts + (dw > 0 ? maxStepW : -maxStepW),
                                1,
                                MidpointRounding.AwayFromZero);
                            _torqueAtualKgfm = _rpmAtual > 0
                                ? Math.Round(
                                    _cargaAtualWatts / (_rpmAtual * 1.02695),
                                    2,
                                    MidpointRounding.AwayFromZero)
                                : 0;
                        }
                        _estado = "EM_MARCHA";
                    }
                    else if (_cargaAtualWatts > 0 || _rpmAtual > 0)
                    {
                        // Coast-down: watts fall 140 W/s, torque 2.5 kgfm/s and cadence 45 rpm/s
                        // until both watts and rpm are at or below 0.5; 60 rpm needs about 1.33 s
                        // of steps.
                        _cargaAtualWatts = Math.Round(
                            Math.Max(0, _cargaAtualWatts - 140.0 * dt),
                            1,
                            MidpointRounding.AwayFromZero);
                        _torqueAtualKgfm = Math.Round(
                            Math.Max(0, _torqueAtualKgfm - 2.5 * dt),
                            2,
                            MidpointRounding.AwayFromZero);
                        _rpmAtual = Math.Round(
                            Math.Max(0, _rpmAtual - 45.0 * dt),
                            1,
                            MidpointRounding.AwayFromZero);
                        _estado = (_cargaAtualWatts > 0.5 || _rpmAtual > 0.5)
                            ? "DESACELERANDO"
                            : "PARADA";
                    }
                    else
                    {
                        _estado = "PARADA";
                    }
                    // The band is reclassified from the current rpm after every simulated cycle
                    // step.
                    _faixaCadenciaRpm = EsteiraProtocolEngine.ClassificarFaixaCadenciaRpm(_rpmAtual);
                }
                else if (_emMarcha)
                {
                    // Running treadmill: speed moves 1.2 km/h per second and inclination 1.0 % per
                    // second, snapping to the target once within one step; 0 to 6 km/h takes 5 s.
                    double passoKmhSeg = 1.2;
                    double maxStepKmh = passoKmhSeg * dt;
                    double dv = _velocidadeAlvoKmh - _velocidadeAtualKmh;
                    if (Math.Abs(dv) <= maxStepKmh)
                    {
                        _velocidadeAtualKmh = Math.Round(_velocidadeAlvoKmh, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        _velocidadeAtualKmh = Math.Round(_velocidadeAtualKmh + (dv > 0 ? maxStepKmh : -maxStepKmh), 2, MidpointRounding.AwayFromZero);
                    }
                    double passoInclSeg = 1.0;
                    double maxStepIncl = passoInclSeg * dt;
                    double di = _inclinacaoAlvoPct - _inclinacaoAtualPct;
                    if (Math.Abs(di) <= maxStepIncl)
                    {
                        _inclinacaoAtualPct = Math.Round(_inclinacaoAlvoPct, 1, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        _inclinacaoAtualPct = Math.Round(_inclinacaoAtualPct + (di > 0 ? maxStepIncl : -maxStepIncl), 1, MidpointRounding.AwayFromZero);
                    }
                    _estado = "EM_MARCHA";
                }
                else
                {
                    // Stopped: speed falls 2.5 km/h per second and snaps to 0 at or below 0.02.
                    // Inclination keeps moving toward its target at 1.2 %/s, so a zeroed
                    // inclination comes down gradually.
                    if (_velocidadeAtualKmh > 0)
                    {
                        double reduzKmhSeg = 2.5;
                        double reduzKmh = reduzKmhSeg * dt;
                        _velocidadeAtualKmh = Math.Round(Math.Max(0, _velocidadeAtualKmh - reduzKmh), 2, MidpointRounding.AwayFromZero);
                        if (_velocidadeAtualKmh <= 0.02)
                        {
                            _velocidadeAtualKmh = 0;
                            _estado = "PARADA";
                        }
                        else
                        {
                            _estado = "DESACELERANDO";
                        }
                    }
                    else
                    {
                        _estado = "PARADA";
                    }
                    double passoInclSeg = 1.2;
                    double maxStepIncl = passoInclSeg * dt;
                    double di = _inclinacaoAlvoPct - _inclinacaoAtualPct;
                    if (Math.Abs(di) <= maxStepIncl)
                    {
                        _inclinacaoAtualPct = Math.Round(_inclinacaoAlvoPct, 1, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        _inclinacaoAtualPct = Math.Round(_inclinacaoAtualPct + (di > 0 ? maxStepIncl : -maxStepIncl), 1, MidpointRounding.AwayFromZero);
                    }
                }
            }

            if (ciclo)
            {
                // METs are recomputed on every step from the current watts.
                _metsEstimados = EsteiraProtocolEngine.CalcularMetsCiclo(_cargaAtualWatts, _emMarcha);
                // Cycle time and work keep counting during a coast-down, while watts are still
                // above 0. Work in kJ is watts × seconds / 1000: 150 W for 0.5 s adds 0.075.
                if ((_emMarcha || _cargaAtualWatts > 0) && !_emergenciaAtiva)
                {
                    _tempoMarchaSeg = Math.Round(_tempoMarchaSeg + dt, 2, MidpointRounding.AwayFromZero);
                    _trabalhoAcumuladoKj = Math.Round(
                        _trabalhoAcumuladoKj + (_cargaAtualWatts * dt / 1000.0),
                        3,
                        MidpointRounding.AwayFromZero);
                }
            }
            else if (_velocidadeAtualKmh > 0 && !_emergenciaAtiva)
            {
                // Distance uses the current speed: 10.8 km/h / 3.6 = 3 m/s, which over 0.5 s adds
                // 1.5 m.
                double velMs = _velocidadeAtualKmh / 3.6;
                _tempoMarchaSeg = Math.Round(_tempoMarchaSeg + dt, 2, MidpointRounding.AwayFromZero);
                _distanciaMetros = Math.Round(_distanciaMetros + (velMs * dt), 2, MidpointRounding.AwayFromZero);
            }

            // Clearing the edge flag makes the next start count as the first running step.
            if (_emergenciaAtiva || !_emMarcha)
            {
                _emMarchaAnterior = false;
                return;
            }

            EsteiraProtocolProfile transPerfil = EsteiraProtocolEngine.ObterPerfil(_modelo);
            bool primeiraVezMarcha = !_emMarchaAnterior;
            _emMarchaAnterior = true;

            // Interval gate: with IntervaloCicloMs 500 and the last send at 1000 ms, a step at
            // 1300 ms returns without sending and one at 1500 ms sends.
            if (!forcarTx && !_precisaTxImediato)
            {
                long agora = nowMs;
                if (agora - _ultimoTxCicloMs < transPerfil.IntervaloCicloMs)
                {
                    return;
                }
            }
            // The flag is cleared and the time stored before sending, so the interval is measured
            // from this send.
            _precisaTxImediato = false;
            _ultimoTxCicloMs = nowMs;

            if (ciclo)
            {
                byte[] pkt = EsteiraProtocolEngine.MontarQuadroCargaCicloergometro(
                    _modelo,
                    _modoCargaCiclo,
                    _cargaAlvoWatts,
                    _torqueAlvoKgfm);
                // For a real cycle ergometer with no decoded frames yet, readings mirror the
                // targets; after the first decoded frame only the receive path updates them.
                if (!_simulada && _rxFramesCiclo == 0)
                {
                    _cargaAtualWatts = Math.Round(_cargaAlvoWatts, 1, MidpointRounding.AwayFromZero);
                    _torqueAtualKgfm = Math.Round(_torqueAlvoKgfm, 2, MidpointRounding.AwayFromZero);
                }
                TransmitirBytesLocked(pkt);
                return;
            }

            // The CENTURION models get a stop frame before the first load frames of each run.
            if (_modelo == "CENTURION_200" || _modelo == "CENTURION_300")
            {
                if (primeiraVezMarcha)
                {
                    TransmitirBytesLocked(EsteiraProtocolEngine.MontarQuadroParada(_modelo));
                }
            }

            // Only these three models carry raw encoder state from one encoding to the next; all
            // others pass null.
            bool inbramedComRaw = _modelo == "INBRAMED_KT"
                || _modelo == "INBRAMED_ATL"
                || _modelo == "INBRAMED_SUPER_ATL";
            EsteiraCargaCodificada cod = EsteiraProtocolEngine.MontarQuadrosCarga(
                _modelo,
                _velocidadeAlvoKmh,
                _inclinacaoAlvoPct,
                inbramedComRaw ? _currentInbramedRaw : (int?)null);
            _currentInbramedRaw = cod.NovoInbramedRaw;
            // For a real treadmill the reported readings are the quantized values the encoder
            // produced, not ramped values.
            if (!_simulada)
            {
                _velocidadeAtualKmh = cod.VelocidadeQuantizadaKmh;
                _inclinacaoAtualPct = cod.InclinacaoQuantizadaPct;
            }
            // All encoded frames are sent in order, each through TransmitirBytesLocked.
            for (int i = 0; i < cod.Quadros.Count; i++)
            {
                TransmitirBytesLocked(cod.Quadros[i]);
            }
        }

        /// <summary>
        /// Cycle ergometers get a zero-watt CARGA frame first; then the model's stop frame is sent
        /// if the engine returns a non-empty one.
        /// </summary>
        private void TransmitirParadaLocked()
        {
            if (EsteiraProtocolEngine.EhCicloergometro(_modelo))
            {
                byte[] pktZero = EsteiraProtocolEngine.MontarQuadroCargaCicloergometro(
                    _modelo,
                    "CARGA",
                    0,
                    0);
                TransmitirBytesLocked(pktZero);
            }
            byte[] pkt = EsteiraProtocolEngine.MontarQuadroParada(_modelo);
            if (pkt != null && pkt.Length > 0)
            {
                TransmitirBytesLocked(pkt);
            }
        }

        /// <summary>
        /// Counts and records every non-empty frame, even in simulation, where each frame also
        /// counts as an ack with no I/O. On a real port it writes and then checks for waiting bytes
        /// straight away: none sets _semEcoRx, otherwise up to 128 bytes are processed. With the
        /// port closed the frame is counted but not sent. Exceptions only set _ultimoErro.
        /// </summary>
        private void TransmitirBytesLocked(byte[] pkt)
        {
            if (pkt == null || pkt.Length == 0)
            {
                return;
            }
            _txFrames++;
            _ultimoTxHex = EsteiraProtocolEngine.FormatBytesHex(pkt);
            if (_simulada || _modelo == "MANUAL")
            {
                _rxAcks++;
                return;
            }
            if (_port == null || !_port.IsOpen)
            {
                return;
            }
            try
            {
                _port.Write(pkt, 0, pkt.Length);
                int avail = _port.BytesToRead;
                if (avail > 0)
                {
                    int cap = Math.Min(128, avail);
                    byte[] rx = new byte[cap];
                    int got = _port.Read(rx, 0, cap);
                    if (got > 0)
                    {
                        byte[] slice = new byte[got];
                        Array.Copy(rx, 0, slice, 0, got);
                        ProcessarRxLocked(slice);
                    }
                    else
                    {
                        _semEcoRx = true;
                    }
                }
                else
                {
                    _semEcoRx = true;
                }
            }
            catch (Exception ex)
            {
                _ultimoErro = ex.Message;
            }
        }

        /// <summary>
        /// Applies one remote command once. Returns false for empty JSON, a missing or non-positive
        /// cmd_seq, or a sequence not above the last one applied. Otherwise it returns true even if
        /// the chosen action refused, and resumoCmd summarises the resulting targets. The sequence
        /// is recorded before the action runs, so a refused command cannot be retried with the same
        /// number.
        /// </summary>
        public bool AplicarComandoServidorJson(string cmdJson, out string resumoCmd)
        {
            resumoCmd = "";
            if (string.IsNullOrEmpty(cmdJson))
            {
                return false;
            }
            // Read before taking the lock; the default 0 makes a missing sequence a refusal.
            int cmdSeq = MiniJsonHelper.ExtractInt(cmdJson, "cmd_seq", 0);
            if (cmdSeq <= 0)
            {
                return false;
            }
            lock (_sync)
            {
                // With 7 already applied, sequences 7 and 5 are refused and 8 is accepted.
                if (cmdSeq <= _ultimoCmdSeqAplicado)
                {
                    return false;
                }
                _ultimoCmdSeqAplicado = cmdSeq;
                string acao = (MiniJsonHelper.ExtractString(cmdJson, "acao", "") ?? "").Trim().ToUpperInvariant();
                // Missing speed or inclination becomes 0, not null. Iniciar turns a speed of 0
                // into its minimum speed, while DefinirCarga on a treadmill treats a speed of 0 as
                // a stop request.
                double v = MiniJsonHelper.ExtractNullableDouble(cmdJson, "velocidade_kmh") ?? 0;
                double i = MiniJsonHelper.ExtractNullableDouble(cmdJson, "inclinacao_pct") ?? 0;
                double? cargaCiclo = MiniJsonHelper.ExtractNullableDouble(cmdJson, "carga_watts");
                double? torqueCiclo = MiniJsonHelper.ExtractNullableDouble(cmdJson, "torque_kgfm");
                string modoCiclo = MiniJsonHelper.ExtractString(cmdJson, "modo_carga_ciclo", null);
                double? rpmSim = MiniJsonHelper.ExtractNullableDouble(cmdJson, "rpm_simulado");
                bool emergencia = MiniJsonHelper.ExtractBool(cmdJson, "emergencia", false);
                bool emMarchaCmd = MiniJsonHelper.ExtractBool(cmdJson, "em_marcha", false);
                string motivo = MiniJsonHelper.ExtractString(cmdJson, "motivo", "Emergencia remota via WelreTec");
                // Priority order: emergency, reset, stop, start, adjust. The emergencia flag wins
                // whatever acao says.
                if (emergencia || acao == "EMERGENCIA")
                {
                    AcionarEmergencia(motivo);
                }
                else if (acao == "RESET_EMERGENCIA")
                {
                    ResetarEmergencia();
                }
                else if (acao == "PARAR"
                    || (!emMarchaCmd && acao != "CARGA"))
                {
                    // PARAR, or any command with em_marcha false and acao other than CARGA, stops;
                    // inclination is zeroed when inclinacao_pct is missing or not positive.
                    Parar(i <= 0);
                }
                else if (acao == "INICIAR"
                    || (emMarchaCmd && !_emMarcha))
                {
                    // em_marcha true on a stopped machine starts it with resetarEmergencia true,
                    // so such a command also clears an active emergency.
                    Iniciar(v, i, true, cargaCiclo, torqueCiclo, modoCiclo, rpmSim);
                }
                else
                {
                    // Everything else adjusts targets, and em_marcha true lets the adjustment
                    // start a stopped machine.
                    DefinirCarga(v, i, emMarchaCmd, cargaCiclo, torqueCiclo, modoCiclo, rpmSim);
                }
                if (EsteiraProtocolEngine.EhCicloergometro(_modelo))
                {
                    // Cycle summary shows the watts target and current rpm with no decimals, plus
                    // the mode and last sent frame in hex.
                    resumoCmd = string.Format(
                        CultureInfo.InvariantCulture,
                        "CMD #{0} {1} -> {2} {3:0} W / {4:0} RPM ({5}) TX=[{6}]",
                        cmdSeq,
                        acao,
                        _estado,
                        _cargaAlvoWatts,
                        _rpmAtual,
                        _modoCargaCiclo,
                        _ultimoTxHex);
                }
                else
                {
                    // Treadmill summary, for example "CMD #12 INICIAR -> EM_MARCHA 5.0 km/h 0.0%
                    // TX=[...]".
                    resumoCmd = string.Format(
                        CultureInfo.InvariantCulture,
                        "CMD #{0} {1} -> {2} {3:F1} km/h {4:F1}% TX=[{5}]",
                        cmdSeq,
                        acao,
                        _estado,
                        _velocidadeAlvoKmh,
                        _inclinacaoAlvoPct,
                        _ultimoTxHex);
                }
                return true;
            }
        }

        /// <summary>
        /// Builds one flat JSON object under the lock, so every value comes from the same moment.
        /// Numbers use invariant culture with optional decimals: 5.0 km/h prints as 5 and 3.456 as
        /// 3.46. porta_com and ultimo_erro are null when empty, and tipo_ergometro prefers the
        /// profile's value. The last property has no trailing comma.
        /// </summary>
        public string ToTelemetryJson()
        {
            lock (_sync)
            {
                EsteiraProtocolProfile perfil = EsteiraProtocolEngine.ObterPerfil(_modelo);
                StringBuilder sb = new StringBuilder(768);
                sb.Append("{");
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"conectada\":{0},", MiniJsonHelper.B(_conectada));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"simulada\":{0},", MiniJsonHelper.B(_simulada));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"modelo\":{0},", MiniJsonHelper.Q(_modelo));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"tipo_ergometro\":{0},", MiniJsonHelper.Q(
                    string.IsNullOrEmpty(perfil.TipoErgometro) ? _tipoErgometro : perfil.TipoErgometro));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"modelo_nome\":{0},", MiniJsonHelper.Q(perfil.Nome));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"protocolo\":{0},", MiniJsonHelper.Q(perfil.Protocolo));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"porta_com\":{0},",
                    string.IsNullOrEmpty(_portaCom) ? "null" : MiniJsonHelper.Q(_portaCom));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"baudrate\":{0},", perfil.BaudRate);
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"paridade\":{0},", MiniJsonHelper.Q(perfil.Paridade));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"estado\":{0},", MiniJsonHelper.Q(_estado));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"em_marcha\":{0},", MiniJsonHelper.B(_emMarcha));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"emergencia_ativa\":{0},", MiniJsonHelper.B(_emergenciaAtiva));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"motivo_emergencia\":{0},", MiniJsonHelper.Q(_motivoEmergencia ?? ""));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"velocidade_alvo_kmh\":{0},",
                    Math.Round(_velocidadeAlvoKmh, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"velocidade_atual_kmh\":{0},",
                    Math.Round(_velocidadeAtualKmh, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"inclinacao_alvo_pct\":{0},",
                    Math.Round(_inclinacaoAlvoPct, 1).ToString("0.#", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"inclinacao_atual_pct\":{0},",
                    Math.Round(_inclinacaoAtualPct, 1).ToString("0.#", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"modo_carga_ciclo\":{0},", MiniJsonHelper.Q(_modoCargaCiclo));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"carga_alvo_watts\":{0},",
                    Math.Round(_cargaAlvoWatts, 1).ToString("0.#", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"carga_atual_watts\":{0},",
                    Math.Round(_cargaAtualWatts, 1).ToString("0.#", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"torque_alvo_kgfm\":{0},",
                    Math.Round(_torqueAlvoKgfm, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"torque_atual_kgfm\":{0},",
                    Math.Round(_torqueAtualKgfm, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"rpm_atual\":{0},",
                    Math.Round(_rpmAtual, 1).ToString("0.#", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"rpm_alvo\":{0},",
                    Math.Round(_rpmAlvo, 1).ToString("0.#", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"faixa_cadencia_rpm\":{0},", MiniJsonHelper.Q(_faixaCadenciaRpm));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"trabalho_acumulado_kj\":{0},",
                    Math.Round(_trabalhoAcumuladoKj, 3).ToString("0.###", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"mets_estimados\":{0},",
                    Math.Round(_metsEstimados, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"distancia_metros\":{0},",
                    Math.Round(_distanciaMetros, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"tempo_marcha_seg\":{0},",
                    Math.Round(_tempoMarchaSeg, 2).ToString("0.##", CultureInfo.InvariantCulture));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"tx_frames\":{0},", _txFrames);
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"rx_acks\":{0},", _rxAcks);
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"rx_naks\":{0},", _rxNaks);
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"rx_frames_ciclo\":{0},", _rxFramesCiclo);
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"sem_eco_rx\":{0},", MiniJsonHelper.B(_semEcoRx));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"ultimo_tx_hex\":{0},", MiniJsonHelper.Q(_ultimoTxHex ?? ""));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"ultimo_rx_hex\":{0},", MiniJsonHelper.Q(_ultimoRxHex ?? ""));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"ultimo_erro\":{0},", string.IsNullOrEmpty(_ultimoErro)
                    ? "null"
                    : MiniJsonHelper.Q(_ultimoErro));
                sb.AppendFormat(CultureInfo.InvariantCulture, "\"ultimo_cmd_seq_aplicado\":{0}", _ultimoCmdSeqAplicado);
                sb.Append("}");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Closes with stop frames when something is still moving; a later Conectar can open a new
        /// connection on the same instance.
        /// </summary>
        public void Dispose()
        {
            Close(true);
        }
    }
}
