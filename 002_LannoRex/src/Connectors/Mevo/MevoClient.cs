using System;
using System.Collections.Generic;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// The Mevo dialogue, with no I/O.
    ///
    /// One operation is in flight at a time and every step has a timeout, so a silent Mevo cannot hang the application.
    /// A shot trigger that arrives while another operation is waiting suspends it: the shot is read first and the
    /// suspended operation is then started again.
    /// </summary>
    public sealed class MevoClient
    {
        /// <summary>Seconds a single operation may run.</summary>
        public const double OperationTimeoutSeconds = 30.0;

        /// <summary>Arming brings the radars up, which takes longer than an ordinary operation, so this is not the 30 second timeout.</summary>
        public const double ArmTimeoutSeconds = 90.0;

        /// <summary>Seconds after the disarm command is answered before the disarm is assumed to have taken, so a confirmation
        /// that never comes does not block arming until the operation timeout fires.</summary>
        public const double DisarmSettleSeconds = 3.0;

        /// <summary>Seconds a keepalive poll may go unanswered; an unanswered poll is dropped, not treated as a fault.</summary>
        public const double KeepaliveTimeoutSeconds = 3.0;

        /// <summary>Seconds between keepalive polls.</summary>
        public double KeepaliveIntervalSeconds { get; set; } = 3.0;

        /// <summary>Seconds a recognised ball may go without a result before the shot is called broken.</summary>
        public const double TriggerTimeoutSeconds = 30.0;

        /// <summary>Seconds a calibration request may go unanswered before the handshake moves on without it.</summary>
        public const double CalibrationTimeoutSeconds = 2.0;

        /// <summary>Seconds to wait for the shot's worth after it is read, then move on without.</summary>
        public const double DrainTimeoutSeconds = 3.0;

        /// <summary>Seconds to wait for the club result after the shot is read, then move on without it.</summary>
        public const double ClubResultTimeoutSeconds = 1.5;

        /// <summary>Keepalive polls that must find the controller idle in a row before the Mevo is armed again, so one
        /// reading caught mid-arm cannot trip it.</summary>
        public const int IdlePollsBeforeRearm = 2;

        // Polls in a row that found the controller idle while the Mevo was believed armed.
        private int _idlePolls;

        // Set whenever something could have left the last arm undone: the next arm then sends the arm command
        // even if the radar says it is armed.
        private bool _mustArm;

        // Set once an arm was refused while the radar said it was armed: from then on the keepalive also
        // checks the radar's own state before believing the Mevo is still waiting for a shot.
        private bool _controllerIdleWhileArmed;

        // Keepalive: while armed and free the Mevo is polled. Cleared whenever the Mevo is not known to be
        // armed, and enabled again by the arm that follows.
        private bool _keepaliveEnabled;
        /// <summary>
        /// True from the moment a keepalive is queued until it finishes or times out, so no more
        /// than one is ever waiting.
        /// </summary>
        private bool _keepaliveQueued;
        /// <summary>
        /// When the last keepalive ended, or when the last arm or shot finished; the next poll is
        /// due one interval after this.
        /// </summary>
        private double _lastKeepalive;

        // What has been collected of the shot in progress before its result is read.
        private MevoShotData _early;

        // When the ball trigger arrived, or negative when no shot is waiting for its result.
        private double _triggerTime = -1.0;

        public MevoClient(Action<MevoFrame> send, Func<double> clock)
        {
            _send = send ?? throw new ArgumentNullException("send");
            _clock = clock ?? throw new ArgumentNullException("clock");
            _lastKeepalive = clock();
        }

        public event Action<MevoHandshake> HandshakeCompleted;
        public event Action Configured;
        public event Action Disarmed;
        public event Action Armed;
        public event Action Trigger;
        public event Action<MevoShotData> ShotCompleted;

        /// <summary>Everything received, whether it was being waited for or not: the raw texts are how radar faults are diagnosed.</summary>
        public event Action<MevoFrame> MessageReceived;

        /// <summary>One text log line from the Mevo, with the bus it came from.</summary>
        public event Action<MevoBus, string> TextReceived;
        public event Action<string> Warning;

        private MevoClient.Operation _active;
        private readonly System.Collections.Generic.Queue<MevoClient.Operation> _queue = new System.Collections.Generic.Queue<MevoClient.Operation>();
        private readonly Action<MevoFrame> _send;
        private readonly Func<double> _clock;

        public bool Busy
        {
            get
            {
                // Keepalive polls do not make the client busy, whether running or queued.
                if (this._active != null && !(this._active is MevoClient.KeepaliveOp))
                {
                    return true;
                }

                foreach (MevoClient.Operation queued in this._queue)
                {
                    if (!(queued is MevoClient.KeepaliveOp))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool IsArmed { get; private set; }
        public bool ShotInProgress { get; private set; }

        /// <summary>True when a shot can be taken now: armed and not about to be.</summary>
        public bool Ready
        {
            get
            {
                if (this.IsArmed && !this.ShotInProgress)
                {
                    return !this.Busy;
                }

                return false;
            }
        }

        /// <summary>The most recent arm, what the radar and controller said and why it had to be sent again, as one short line for the diagnostics.</summary>
        public string LastArm { get; private set; } = string.Empty;
        public string Failure { get; private set; }

        /// <summary>What the Mevo says it is, filled in by the handshake. Null before that.</summary>
        public MevoHandshake Device { get; private set; }

        /// <summary>The controller's most recent status: what is wrong with it, when something is.</summary>
        public MevoAvrStatus LastAvrStatus { get; private set; }

        /// <summary>The radar's most recent battery reading.</summary>
        public MevoBattery LastBattery { get; private set; }

        /// <summary>Name of the operation in flight, for the state area of the diagnostics page.</summary>
        public string ActiveName
        {
            get
            {
                if (this._active == null)
                {
                    return "idle";
                }

                return this._active.Name;
            }
        }

        /// <summary>Connect and read everything the Mevo will say about itself. Does not arm: that is <see cref="Arm"/>.</summary>
        public void Handshake()
        {
            this.Queue(new MevoClient.HandshakeOp(this));
        }

        /// <summary>Write the settings that must be written every boot and read them back. Disarms first if armed, since they are rejected while it is.</summary>
        public void ConfigureAvr(MevoAvrSettings settings)
        {
            this.Queue(new MevoClient.ConfigureAvrOp(settings ?? new MevoAvrSettings()));
        }

        /// <summary>Write the camera settings in <paramref name="config"/> and start the camera.</summary>
        public void ConfigureCamera(MevoCameraConfig config, bool streaming = false)
        {
            this.Queue(new MevoClient.CameraOp(config ?? MevoCameraConfig.Standard(), streaming));
        }

        /// <summary>Arm the radars. They trigger in turn on their own from there; nothing more needs to be asked.</summary>
        public void Arm()
        {
            // The radar and controller are asked first and arming waits on what they say.
            this.Queue(new MevoClient.ArmOp());
        }

        private void Queue(MevoClient.Operation operation)
        {
            this._queue.Enqueue(operation);
            this.StartNext();
        }

        // Puts an operation at the front of the queue, ahead of everything already waiting.
        private void PutFirst(MevoClient.Operation operation)
        {
            // Queue has no way to push to the front, so it is rebuilt: the new operation first,
            // then the others in their old order.
            MevoClient.Operation[] rest = this._queue.ToArray();
            this._queue.Clear();
            this._queue.Enqueue(operation);
            for (int i = 0; i < rest.Length; i++)
            {
                this._queue.Enqueue(rest[i]);
            }
        }

        private double _deadline = double.MaxValue;

        /// <summary>Called by the transport while connected, before any received message is delivered.</summary>
        public void Tick()
        {
            if (this.Failure != null)
            {
                return;
            }

            double now = this._clock();

            if (this._active != null && now >= this._deadline)
            {
                // A keepalive is the only operation whose timeout is not a failure; the next poll
                // is then due a full interval later.
                if (this._active is MevoClient.KeepaliveOp)
                {
                    // A keepalive that gets no answer does not mean the radar is broken, only that the
                    // poll is not needed this time.
                    this._active = null;
                    this._deadline = double.MaxValue;
                    this._keepaliveQueued = false;
                    this._lastKeepalive = now;
                }
                else
                {
                    // Any other timeout is fatal: Failure is set, the queue is dropped, and Tick
                    // and Receive do nothing from then on.
                    this.Fail("No answer from the Mevo while " + this._active.Name + ".");
                    return;
                }
            }

            // Operations with timeouts of their own inside the overall one.
            if (this._active is MevoClient.HandshakeOp handshake)
            {
                handshake.CheckCalibrationTimeout(now);
            }
            else if (this._active is MevoClient.ShotOp shot)
            {
                shot.CheckTimeouts(this, now);
            }
            else if (this._active is MevoClient.DisarmOp disarm)
            {
                disarm.CheckTimeout(now);
            }
            else if (this._active is MevoClient.CameraOp camera)
            {
                camera.RetryStart(this, now);
            }

            // A ball recognised but no result after that long: the shot is forgotten rather than left holding the bay.
            if (this.ShotInProgress && !(this._active is MevoClient.ShotOp) && this._triggerTime >= 0.0 && now - this._triggerTime >= MevoClient.TriggerTimeoutSeconds)
            {
                this.Fail("The Mevo saw a ball but sent no result.");
                return;
            }

            // Only one keepalive is queued at a time, and none while a shot is in hand.
            if (this._keepaliveEnabled && !this._keepaliveQueued && !this.ShotInProgress && now - this._lastKeepalive >= this.KeepaliveIntervalSeconds)
            {
                this._queue.Enqueue(new MevoClient.KeepaliveOp());
                this._keepaliveQueued = true;
            }

            this.StartNext();

            // Timeouts checked above can complete an operation without any message arriving, so
            // completion is checked here as well.
            if (this._active != null && this._active.IsComplete)
            {
                this.Finish();
            }
        }

        /// <summary>Called by the transport for every received message.</summary>
        public void Receive(MevoFrame frame)
        {
            if (frame == null || this.Failure != null)
            {
                return;
            }

            if (this.MessageReceived != null)
            {
                this.MessageReceived(frame);
            }

            MevoClient.MevoMessage message = new MevoClient.MevoMessage(frame);

            if (message.Type == 0xE3 || message.Type == 0xE5)
            {
                if (this.TextReceived != null)
                {
                    this.TextReceived(message.Source, message.Text);
                }
            }

            // Health messages are noted wherever they arrive.
            if (message.Type == 0xAA)
            {
                if (message.Source == MevoBus.Avr)
                {
                    this.LastAvrStatus = MevoRead.AvrStatus(message.Payload) ?? this.LastAvrStatus;
                }
                else if (message.Source == MevoBus.Dsp)
                {
                    this.LastBattery = MevoRead.DspBattery(message.Payload) ?? this.LastBattery;
                }
            }

            // A ball while a plain operation is in flight: that operation is set aside, the shot is read first,
            // and the operation then runs again from the start.
            if (this._active != null && !(this._active is MevoClient.ShotOp) && !(this._active is MevoClient.KeepaliveOp) && message.Type == 0xE5)
            {
                string text = message.Text;

                if (text.IndexOf("BALL TRIGGER", StringComparison.Ordinal) >= 0 || text.IndexOf("PROCESSED", StringComparison.Ordinal) >= 0)
                {
                    MevoClient.Operation suspended = this._active;
                    this._active = null;
                    this._deadline = double.MaxValue;

                    // Operations with no Fresh copy, such as the disarm, are
                    // dropped instead of restarted.
                    MevoClient.Operation restart = suspended.Fresh();
                    if (restart != null)
                    {
                        this.PutFirst(restart);
                    }

                    if (this.Warning != null)
                    {
                        this.Warning("A ball came in while " + suspended.Name + ": the shot is read first, then that is done again.");
                    }
                }
            }

            if (this._active != null)
            {
                // The keepalive takes only status messages; every other operation is given everything.
                if (!(this._active is MevoClient.KeepaliveOp) || (message.Type == 0xAA && message.Source != MevoBus.App))
                {
                    this._active.Feed(this, message);
                    if (this._active.IsComplete)
                    {
                        this.Finish();
                    }

                    // Finishing may have left the client free, so the next queued operation is
                    // started at once.
                    this.StartNext();
                    return;
                }
            }

            if (message.Type == 0xE5)
            {
                string text = message.Text;

                if (text.IndexOf("BALL TRIGGER", StringComparison.Ordinal) >= 0)
                {
                    this.ShotInProgress = true;
                    this.IsArmed = false;
                    // The trigger time starts the 30 second limit checked in Tick, and the early
                    // data collects any flight, spin or club writes that arrive before the
                    // processed message.
                    this._triggerTime = this._clock();
                    this._early = new MevoShotData();
                    if (this.Trigger != null)
                    {
                        this.Trigger();
                    }

                    return;
                }

                if (text.IndexOf("PROCESSED", StringComparison.Ordinal) >= 0)
                {
                    this._triggerTime = -1.0;
                    MevoClient.ShotOp shot = new MevoClient.ShotOp(this._early ?? new MevoShotData());
                    this._early = null;
                    // The shot read is started directly instead of through the queue; a queued
                    // keepalive flag is cleared since the shot read takes over, and the keepalive
                    // is enabled again when the shot finishes.
                    this._keepaliveQueued = false;
                    this.Begin(shot, MevoClient.OperationTimeoutSeconds);
                    return;
                }

                // A ball was recognised and then abandoned: the radar settles back to idle without writing a result,
                // so the shot is dropped and the Mevo armed again.
                if (this.ShotInProgress && text.IndexOf("IDLE", StringComparison.Ordinal) >= 0)
                {
                    this.ShotInProgress = false;
                    this._triggerTime = -1.0;
                    this._early = null;

                    if (this.Warning != null)
                    {
                        this.Warning("The Mevo saw a ball but processed no shot; it is being armed again.");
                    }

                    this._mustArm = true;
                    // The re-arm is placed ahead of anything queued and started at once, since
                    // ShotInProgress no longer blocks it.
                    this.PutFirst(new MevoClient.ArmOp());
                    this.StartNext();
                    return;
                }
            }

            // A shot arrives as several independent writes; each is collected as it comes.
            if (this.ShotInProgress && this._early != null)
            {
                MevoClient.ShotOp.Collect(this._early, message);
            }

            this.StartNext();
        }

        private void StartNext()
        {
            if (this._active != null || this._queue.Count == 0 || this.Failure != null)
            {
                return;
            }

            // Nothing starts while a shot is in hand.
            if (this.ShotInProgress)
            {
                return;
            }

            // Settings are rejected while armed, so the Mevo is disarmed first.
            MevoClient.Operation next = this._queue.Dequeue();
            // A setup reached while armed is put back at the front and a disarm runs first; the
            // disarm clears IsArmed, so the setup then starts on the next pass.
            if (next is MevoClient.ConfigureAvrOp && this.IsArmed)
            {
                this.PutFirst(next);
                next = new MevoClient.DisarmOp();
            }

            // Arming waits on the radars, so it gets 90 seconds; a keepalive gets 3; everything
            // else 30.
            double timeout =
                next is MevoClient.KeepaliveOp ? MevoClient.KeepaliveTimeoutSeconds :
                next is MevoClient.ArmOp ? MevoClient.ArmTimeoutSeconds :
                MevoClient.OperationTimeoutSeconds;

            this.Begin(next, timeout);
        }

        private void Begin(MevoClient.Operation operation, double timeout)
        {
            this._active = operation;
            this._deadline = this._clock() + timeout;
            operation.Start(this);
            // Some operations can complete within Start, so completion is checked straight away.
            if (operation.IsComplete)
            {
                this.Finish();
            }
        }

        private void Finish()
        {
            MevoClient.Operation finished = this._active;
            this._active = null;
            this._deadline = double.MaxValue;

            double now = this._clock();

            if (finished is MevoClient.HandshakeOp handshake)
            {
                this.Device = handshake.Result;
                // The handshake reports whether the radar was already armed, so a following Arm
                // may skip sending the command.
                this.IsArmed = handshake.Result.WasArmed;
                if (this.HandshakeCompleted != null)
                {
                    this.HandshakeCompleted(this.Device);
                }
            }
            else if (finished is MevoClient.DisarmOp)
            {
                this.IsArmed = false;
                // After a disarm the next arm must send the command whatever the radar reports.
                this._mustArm = true;
                this._keepaliveEnabled = false;
                if (this.Disarmed != null)
                {
                    this.Disarmed();
                }
            }
            else if (finished is MevoClient.ConfigureAvrOp)
            {
                this._mustArm = true;
                if (((MevoClient.ConfigureAvrOp)finished).Refusals > 0 && this.Warning != null)
                {
                    this.Warning("The Mevo refused " + ((MevoClient.ConfigureAvrOp)finished).Refusals + " of the setup steps; the rest were sent.");
                }

                if (this.Configured != null)
                {
                    this.Configured();
                }
            }
            else if (finished is MevoClient.CameraOp cameraOp)
            {
                if (cameraOp.Refused && this.Warning != null)
                {
                    this.Warning("The Mevo refused the camera setup " + cameraOp.Config + "; the camera stays as it was.");
                }

                if (this.Configured != null)
                {
                    this.Configured();
                }
            }
            else if (finished is MevoClient.ArmOp armOp)
            {
                this.IsArmed = true;
                this._mustArm = false;
                this._idlePolls = 0;

                this._keepaliveEnabled = true;
                this._lastKeepalive = now;
                this.LastArm = armOp.Describe();
                // Once set, this is never cleared, so every later keepalive also checks the
                // radar's state.
                this._controllerIdleWhileArmed |= armOp.RefusedArmed;
                if (this.Armed != null)
                {
                    this.Armed();
                }
            }
            else if (finished is MevoClient.ShotOp shot)
            {
                this.ShotInProgress = false;
                this._triggerTime = -1.0;
                // The keepalive interval counts from the end of the shot, not from the last poll
                // before it.
                this._lastKeepalive = now;

                // A refused arm after a shot queues a fresh arm at the front; otherwise the shot's
                // own arm stands and polling resumes.
                if (shot.ArmRefused)
                {
                    this.IsArmed = false;
                    this._mustArm = true;
                    if (this.Warning != null)
                    {
                        this.Warning("The Mevo refused to arm after the shot; arming it again.");
                    }

                    this.PutFirst(new MevoClient.ArmOp());
                }
                else
                {
                    this.IsArmed = true;
                    this._keepaliveEnabled = true;
                }

                if (this.ShotCompleted != null)
                {
                    this.ShotCompleted(shot.Data);
                }
            }
            else if (finished is MevoClient.KeepaliveOp keepalive)
            {
                this._keepaliveQueued = false;
                this._lastKeepalive = now;

                // A controller sitting idle while the Mevo is believed armed means it stopped waiting for a shot.
                bool ready = this.IsArmed && !this.ShotInProgress
                    && keepalive.AvrState == 0 && (!this._controllerIdleWhileArmed || keepalive.DspState >= 0 && keepalive.DspState != 6);

                // A poll that does not find the controller idle resets the count, so two idle
                // polls must come in a row: with a 3 second interval that is at least about 6
                // seconds of idleness before re-arming.
                this._idlePolls = ready ? this._idlePolls + 1 : 0;
                if (this._idlePolls >= MevoClient.IdlePollsBeforeRearm)
                {
                    this._idlePolls = 0;
                    this.IsArmed = false;
                    // The keepalive stays off until the re-arm finishes, so no poll can start in
                    // between.
                    this._keepaliveEnabled = false;
                    if (this.Warning != null)
                    {
                        this.Warning("The Mevo stopped waiting for a shot (radar " + keepalive.DspState + ", controller " + keepalive.AvrState + "); arming it again.");
                    }

                    // The re-arm goes ahead of everything queued; it is a recheck, so a refusal
                    // while the radar reports 6 is taken as already armed instead of looping.
                    this.PutFirst(new MevoClient.ArmOp(recheck: true));
                }
            }
        }

        private void Fail(string reason)
        {
            this.Failure = reason;
            // The failed operation is dropped without completion, and no event reports the
            // failure; callers read Failure.
            this._active = null;
            this._queue.Clear();
        }

        private void Send(MevoFrame frame)
        {
            this._send(frame);
        }

        /// <summary>A received message, with the framing noise other operations need to skip already recognised.</summary>
        private sealed class MevoMessage
        {
            public MevoMessage(MevoFrame frame)
            {
                this.Source = frame.Source;
                this.Type = frame.Type;
                this.Payload = frame.Payload;
                // Only the two text log types carry text; for all other types Text is empty, so
                // IndexOf checks on it always fail.
                this.Text = this.Type == 0xE3 || this.Type == 0xE5 ? MevoCodec.Text(this.Payload) : string.Empty;
            }

            public MevoBus Source { get; }
            public byte Type { get; }
            public byte[] Payload { get; }
            public string Text { get; }

            public bool Is(MevoBus source, byte type)
            {
                return this.Source == source && this.Type == type;
            }

            public bool IsStatusFrom(MevoBus bus)
            {
                return this.Type == 0xAA && this.Source == bus;
            }

            /// <summary>The arming confirmation in the text log.</summary>
            public bool IsArmedText
            {
                get
                {
                    if (this.Type != 0xE3 || this.Text.IndexOf("ARMED", StringComparison.Ordinal) < 0)
                    {
                        return false;
                    }

                    // The disarm log line also contains "ARMED", so a line saying it was cancelled
                    // is not taken as an arming confirmation.
                    return this.Text.IndexOf("CANCELLED", StringComparison.Ordinal) < 0;
                }
            }

            private bool IsNoise
            {
                // Types 0xE3, 0xF0 and 0x81 are in the known set but are still treated as noise,
                // as is any type not listed.
                get { return this.Type == 0xE3 || this.Type == 0xF0 || this.Type == 0x81 || !MevoMessage.s_known.Contains(this.Type); }
            }

            /// <summary>
            /// True for messages an operation waiting for a reply from <paramref name="expected"/> sets aside: anything from
            /// another bus, framing and side notices, unrecognised types and refusals.
            /// </summary>
            public bool Skip(MevoBus expected)
            {
                // Refusals are skipped here, so callers that must react to a refusal check for it
                // before calling Skip.
                return this.Source != expected || this.IsNoise || this.Type == 0x94;
            }

            /// <summary>Skip, but also set the mode acknowledgement aside.</summary>
            public bool SkipWithModeAck(MevoBus expected)
            {
                return this.Skip(expected) || this.Type == 0xB1;
            }

            /// <summary>
            /// Skip for the calibration part of the handshake: write acknowledgements and refusals are not the
            /// calibration values being waited for.
            /// </summary>
            public bool SkipForCalibration(MevoBus expected)
            {
                // Unlike Skip, write acknowledgements are also skipped, but the mode
                // acknowledgement is not.
                return this.Source != expected || this.IsNoise || this.Type == 0x95 || this.Type == 0x94;
            }

            /// <summary>Everything an arm sets aside: the noise and the mode acknowledgement.</summary>
            public bool IsArmNoise
            {
                get { return this.IsNoise || this.Type == 0xB1; }
            }

            /// <summary>A write-ack for a command other than the one an operation waits on, so it is not taken as that operation's reply.</summary>
            public bool AcksSomethingElse
            {
                get
                {
                    int acked = MevoRead.AckedCommand(this.Payload);
                    return acked == 0x3F || acked == 0x01 || acked == 0x02 || acked == 0x50 || acked == 0x52 || acked == 0x24 || acked == 0x25;
                }
            }

            // Message types this tool knows. Anything else is part of the framing and must not be taken as an answer.
            private static readonly System.Collections.Generic.HashSet<byte> s_known = new System.Collections.Generic.HashSet<byte>
            {
                0x21, 0x23, 0x48, 0x67, 0x69, 0x6D, 0x81, 0x82, 0x83, 0x9B, 0xA4, 0xA5, 0xAA, 0xB0, 0xBE, 0xBF,
                0xD0, 0xD2, 0xDE, 0xFD, 0x84, 0x89, 0x94, 0x95, 0xA0, 0xA2, 0xB1, 0xC8, 0xD1, 0xD3, 0xD4, 0xD9,
                0xE3, 0xE5, 0xE7, 0xE8, 0xE9, 0xEC, 0xED, 0xEE, 0xEF, 0xF0, 0x87,
            };
        }

        private abstract class Operation
        {
            public bool IsComplete { get; protected set; }
            public abstract string Name { get; }
            public abstract void Start(MevoClient client);
            public abstract void Feed(MevoClient client, MevoClient.MevoMessage message);

            /// <summary>A copy that can be started again from the beginning, or null when the operation is not restarted.</summary>
            public virtual MevoClient.Operation Fresh()
            {
                return null;
            }
        }

        private sealed class HandshakeOp : MevoClient.Operation
        {
            public MevoHandshake Result { get; } = new MevoHandshake();

            public HandshakeOp(MevoClient owner)
            {
                this._owner = owner;
            }

            public override MevoClient.Operation Fresh()
            {
                return new MevoClient.HandshakeOp(this._owner);
            }

            public override string Name
            {
                get
                {
                    switch (this._phase)
                    {
                        case 0: return "connecting to the radar";
                        case 1: return "connecting to the controller";
                        default: return "connecting to the camera";
                    }
                }
            }

            public override void Start(MevoClient client)
            {
                client.Send(MevoCommands.StatusPoll(MevoBus.Dsp));
            }

            public override void Feed(MevoClient client, MevoClient.MevoMessage message)
            {
                switch (this._phase)
                {
                    case 0: this.FeedDsp(client, message); break;
                    case 1: this.FeedAvr(client, message); break;
                    default: this.FeedPi(client, message); break;
                }
            }

            /// <summary>A calibration request that goes unanswered is skipped, and the handshake moves on to the next step.</summary>
            public void CheckCalibrationTimeout(double now)
            {
                // Only steps 7 and 8 of the controller phase have a calibration deadline; an
                // unanswered request moves on to the next step, so a missing answer costs about 2
                // seconds, not 30.
                if (this._phase != 1 || now < this._calibrationDeadline)
                {
                    return;
                }

                if (this._step == 7)
                {
                    this._step = 8;
                    this._calibrationDeadline = now + MevoClient.CalibrationTimeoutSeconds;
                    this._owner.Send(MevoCommands.CalParamRequest());
                }
                else if (this._step == 8)
                {
                    this._step = 9;
                    this._calibrationDeadline = double.MaxValue;
                    this._owner.Send(MevoCommands.AvrConfigQuery());
                }
            }

            private void FeedDsp(MevoClient client, MevoClient.MevoMessage m)
            {
                if (m.SkipWithModeAck(MevoBus.Dsp))
                {
                    return;
                }

                switch (this._step)
                {
                    case 0:
                        if (m.Type == 0xAA)
                        {
                            // A radar state of 6 means armed; the handshake records it so the
                            // client knows the arm state before Arm is called.
                            this.Result.WasArmed = MevoRead.DspState(m.Payload) == 6;
                            this.Result.Battery = MevoRead.DspBattery(m.Payload);
                            this.Next(client, MevoCommands.DspQuery());
                        }

                        break;
                    case 1:
                        if (m.Type == 0xC8)
                        {
                            this.Result.DspType = MevoRead.DspType(m.Payload);
                            this.Next(client, MevoCommands.DevInfoRequest(MevoBus.Dsp));
                        }

                        break;
                    case 2:
                        if (m.Type == 0xE7)
                        {
                            this.Result.DspInfo = MevoRead.DevInfo(m.Payload);
                            this.Next(client, MevoCommands.ProdInfoRequest(0));
                        }

                        break;
                    case 3:
                        if (m.Type == 0xFD)
                        {
                            this.Next(client, MevoCommands.ProdInfoRequest(8));
                        }

                        break;
                    case 4:
                        if (m.Type == 0xFD)
                        {
                            this.Next(client, MevoCommands.ProdInfoRequest(9));
                        }

                        break;
                    case 5:
                        if (m.Type == 0xFD)
                        {
                            this.Next(client, MevoCommands.ConfigQuery(MevoBus.Dsp));
                        }

                        break;
                    case 6:
                        if (m.Type == 0xA0)
                        {
                            this._phase = 1;
                            this._step = 0;
                            // Each phase of the handshake gets its own 30 seconds, so three slow
                            // buses do not share one timeout.
                            client._deadline = client._clock() + MevoClient.OperationTimeoutSeconds;
                            client.Send(MevoCommands.StatusPoll(MevoBus.Avr));
                        }

                        break;
                }
            }

            private void FeedAvr(MevoClient client, MevoClient.MevoMessage m)
            {
                // Skipping acks here would wait out the full timeout at a step that was waiting for the calibration array.
                if ((this._step == 7 || this._step == 8) ? m.SkipForCalibration(MevoBus.Avr) : m.SkipWithModeAck(MevoBus.Avr))
                {
                    return;
                }

                switch (this._step)
                {
                    case 0:
                        if (m.Type == 0xAA)
                        {
                            this.Result.Avr = MevoRead.AvrStatus(m.Payload);
                            // The controller status is asked for twice; the second answer replaces
                            // the first only when it can be read.
                            this.Next(client, MevoCommands.StatusPoll(MevoBus.Avr));
                        }

                        break;
                    case 1:
                        if (m.Type == 0xAA)
                        {
                            this.Result.Avr = MevoRead.AvrStatus(m.Payload) ?? this.Result.Avr;
                            this.Next(client, MevoCommands.DevInfoRequest(MevoBus.Avr));
                        }

                        break;
                    case 2:
                        if (m.Type == 0xE7)
                        {
                            // The first device info answer from the controller is passed over and
                            // only the second is kept.
                            this.Next(client, MevoCommands.DevInfoRequest(MevoBus.Avr));
                        }

                        break;
                    case 3:
                        if (m.Type == 0xE7)
                        {
                            this.Result.AvrInfo = MevoRead.DevInfo(m.Payload);
                            this.Next(client, MevoCommands.ParamRead(MevoBus.Avr, 12));
                        }

                        break;
                    case 4:
                        if (m.Type == 0xBF)
                        {
                            this.Next(client, MevoCommands.ParamRead(MevoBus.Avr, 13));
                        }

                        break;
                    case 5:
                        if (m.Type == 0xBF)
                        {
                            this.Next(client, MevoCommands.ConfigQuery(MevoBus.Avr));
                        }

                        break;
                    case 6:
                        if (m.Type == 0xA0)
                        {
                            this._calibrationDeadline = client._clock() + MevoClient.CalibrationTimeoutSeconds;
                            this.Next(client, MevoCommands.FactoryCalRequest());
                        }

                        break;
                    case 7:
                        if (m.Type == 0xD3)
                        {
                            this._calibrationDeadline = client._clock() + MevoClient.CalibrationTimeoutSeconds;
                            this.Next(client, MevoCommands.CalParamRequest());
                        }

                        break;
                    case 8:
                        if (m.Type == 0xD1)
                        {
                            this._calibrationDeadline = double.MaxValue;
                            this.Next(client, MevoCommands.AvrConfigQuery());
                        }

                        break;
                    case 9:
                        if (m.Type == 0xA2)
                        {
                            this.Next(client, MevoCommands.ParamRead(MevoBus.Avr, 100));
                        }

                        break;
                    case 10:
                        if (m.Type == 0xBF)
                        {
                            // The time sync carries the host's current UTC time in Unix seconds.
                            this.Next(client, MevoCommands.TimeSync(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                        }

                        break;
                    case 11:
                        if (m.Type == 0x9B)
                        {
                            this._phase = 2;
                            this._step = 0;
                            client._deadline = client._clock() + MevoClient.OperationTimeoutSeconds;
                            client.Send(MevoCommands.StatusPoll(MevoBus.Pi));
                        }

                        break;
                }
            }

            private void FeedPi(MevoClient client, MevoClient.MevoMessage m)
            {
                if (m.SkipWithModeAck(MevoBus.Pi))
                {
                    return;
                }

                switch (this._step)
                {
                    case 0:
                        if (m.Type == 0xAA)
                        {
                            this.Next(client, MevoCommands.DevInfoRequest(MevoBus.Pi));
                        }

                        break;
                    case 1:
                        if (m.Type == 0xE7)
                        {
                            this.Result.PiInfo = MevoRead.DevInfo(m.Payload);
                            this.Next(client, MevoCommands.ParamRead(MevoBus.Pi, 0x0A));
                        }

                        break;
                    case 2:
                        if (m.Type == 0xBF)
                        {
                            this.Next(client, MevoCommands.CamConfigRequest());
                        }

                        break;
                    case 3:
                        if (m.Type == 0x82)
                        {
                            this.Next(client, MevoCommands.CamConfigRequest());
                        }

                        break;
                    case 4:
                        if (m.Type == 0x82)
                        {
                            this.Result.BootCamera = MevoCameraConfig.Read(m.Payload);
                            this.Next(client, MevoCommands.NetConfigRequest(false));
                        }

                        break;
                    case 5:
                        if (m.Type == 0xDE)
                        {
                            this.Next(client, MevoCommands.NetConfigRequest(true));
                        }

                        break;
                    case 6:
                        if (m.Type == 0xDE)
                        {
                            this.Result.NetworkName = MevoRead.NetworkName(m.Payload);
                            this.Next(client, MevoCommands.ParamRead(MevoBus.Pi, HandshakeOp.s_piParams[0]));
                        }

                        break;
                    default:
                        if (this._step >= 7 && m.Type == 0xBF)
                        {
                            // Step 7 waits for the answer to the first camera parameter, so the
                            // index of the next parameter to ask for is step minus 6; when it
                            // reaches the 9 listed parameters, the handshake is complete.
                            int index = this._step - 7 + 1;
                            if (index >= HandshakeOp.s_piParams.Length)
                            {
                                this.IsComplete = true;
                                break;
                            }

                            this.Next(client, MevoCommands.ParamRead(MevoBus.Pi, HandshakeOp.s_piParams[index]));
                        }

                        break;
                }
            }

            private void Next(MevoClient client, MevoFrame frame)
            {
                this._step++;
                client.Send(frame);
            }

            // The camera parameters read at the end of the handshake, in order.
            private static readonly byte[] s_piParams = new byte[] { 1, 7, 8, 9, 6, 11, 3, 4, 5 };

            private double _calibrationDeadline = double.MaxValue;

            private readonly MevoClient _owner;
            private int _phase;
            private int _step;
        }

        private sealed class ConfigureAvrOp : MevoClient.Operation
        {
            public int Refusals { get; private set; }

            public ConfigureAvrOp(MevoAvrSettings settings)
            {
                this._settings = settings;
                if (settings.Full)
                {
                    this._params.Add(MevoCommands.ParamInt(MevoBus.Avr, 6, settings.BallType));
                    // The minimum track fraction is clamped to 0.6 to 1.0 before it is written;
                    // for example 0.3 is written as 0.6 and 1.4 as 1.0.
                    this._params.Add(MevoCommands.ParamFloat(MevoBus.Avr, 15, Math.Max(0.6, Math.Min(1.0, settings.MinTrackFraction))));
                    this._params.Add(MevoCommands.ParamFloat(MevoBus.Avr, 38, settings.TeeHeightMeters));
                }
                else if (settings.TeeOnly)
                {
                    this._params.Add(MevoCommands.ParamFloat(MevoBus.Avr, 38, settings.TeeHeightMeters));
                }
            }

            public override string Name
            {
                get { return "setting up the Mevo"; }
            }

            public override MevoClient.Operation Fresh()
            {
                return new MevoClient.ConfigureAvrOp(this._settings);
            }

            // Each parameter write is followed by a config write; then the mode, and with full settings the radar calibration.
            public override void Start(MevoClient client)
            {
                client.Send(MevoCommands.AvrConfig(false));
            }

            public override void Feed(MevoClient client, MevoClient.MevoMessage m)
            {
                // A refusal counts and moves on like an acknowledgement, so the rest of the steps are still sent.
                bool writeRefused = m.Source == MevoBus.Avr && m.Type == 0x94;
                if (!writeRefused && m.SkipWithModeAck(MevoBus.Avr))
                {
                    return;
                }

                // Step 3 waits for the mode answer, step 5 for the radar calibration answer, and
                // every other step for a write acknowledgement.
                byte expected = this._step == 3 ? (byte)0xA5 : this._step == 5 ? (byte)0xA4 : (byte)0x95;
                if (!writeRefused && m.Type != expected)
                {
                    return;
                }

                if (writeRefused)
                {
                    this.Refusals++;
                }

                switch (this._step)
                {
                    case 0:
                        // With no parameters to write, which is the case unless the settings are
                        // full or tee only, the setup goes straight from the first config write to
                        // the mode.
                        if (this._params.Count == 0)
                        {
                            this.SendMode(client);
                        }
                        else
                        {
                            this._step = 1;
                            client.Send(this._params[0]);
                        }

                        break;
                    case 1:
                        this._step = 2;
                        client.Send(MevoCommands.AvrConfig(false));
                        break;
                    case 2:
                        this._param++;
                        if (this._param < this._params.Count)
                        {
                            this._step = 1;
                            client.Send(this._params[this._param]);
                        }
                        else
                        {
                            this.SendMode(client);
                        }

                        break;
                    case 3:
                        this._step = 4;
                        client.Send(MevoCommands.AvrConfig(false));
                        break;
                    case 4:
                        if (this._settings.Full)
                        {
                            this._step = 5;
                            // The range is sent in whole millimetres, rounded, while the surface
                            // height is truncated toward minus infinity; for example 2.5004 m
                            // becomes 2500 and 0.0129 m becomes 12.
                            client.Send(MevoCommands.RadarCal((int)Math.Round(this._settings.RangeMeters * 1000.0), (int)Math.Floor(this._settings.SurfaceHeightMeters * 1000.0)));
                        }
                        else
                        {
                            this.IsComplete = true;
                        }

                        break;
                    case 5:
                        this._step = 6;
                        client.Send(MevoCommands.AvrConfig(false));
                        break;
                    case 6:
                        this.IsComplete = true;
                        break;
                }
            }

            private void SendMode(MevoClient client)
            {
                this._step = 3;
                client.Send(MevoCommands.ModeSet(this._settings.Mode));
            }

            private readonly System.Collections.Generic.List<MevoFrame> _params = new System.Collections.Generic.List<MevoFrame>();
            private readonly MevoAvrSettings _settings;
            private int _param;
            private int _step;
        }

        /// <summary>
        /// Write the camera configuration, read it back, put the camera into its capture state (streaming or the
        /// ordinary running state) and set its parameter afterwards.
        /// </summary>
        private sealed class CameraOp : MevoClient.Operation
        {
            public bool Refused { get; private set; }
            public MevoCameraConfig Config
            {
                get { return this._config; }
            }

            public CameraOp(MevoCameraConfig config, bool streaming = false)
            {
                this._config = config;
                this._streaming = streaming;
            }

            public override string Name
            {
                get { return "setting up the camera"; }
            }

            public override MevoClient.Operation Fresh()
            {
                return new MevoClient.CameraOp(this._config, this._streaming);
            }

            public override void Start(MevoClient client)
            {
                client.Send(MevoCommands.CamConfig(this._config));
            }

            public void RetryStart(MevoClient client, double now)
            {
                if (this._step == 2 && now >= this._nextStartAt)
                {
                    this.StartCamera(client);
                }
            }

            private void StartCamera(MevoClient client)
            {
                // The start command is resent every 2 seconds until the camera reports it is
                // running or acknowledges the start.
                this._nextStartAt = client._clock() + 2.0;
                client.Send(MevoCommands.CamState(this._streaming ? (byte)3 : (byte)1));
            }

            private void CameraStarted(MevoClient client)
            {
                this._step = 3;
                client.Send(MevoCommands.ParamInt(MevoBus.Pi, 0x02, 10));
            }

            public override void Feed(MevoClient client, MevoClient.MevoMessage m)
            {
                // A refusal at any step ends the camera setup straight away, leaving the camera as
                // it was.
                if (m.Source == MevoBus.Pi && m.Type == 0x94)
                {
                    this.Refused = true;
                    this.IsComplete = true;
                    return;
                }

                // The "running" notification can arrive before the answer to the start command; either one is taken.
                if (this._step == 2 && m.Source == MevoBus.Pi && m.Type == 0x81)
                {
                    // Only a notification whose second byte is 1 counts as running; any other
                    // notification in step 2 is taken and ignored.
                    if (m.Payload.Length >= 2 && m.Payload[1] == 1)
                    {
                        this.CameraStarted(client);
                    }

                    return;
                }

                if (m.SkipWithModeAck(MevoBus.Pi))
                {
                    return;
                }

                switch (this._step)
                {
                    case 0:
                        if (m.Type == 0x95)
                        {
                            this._step = 1;
                            client.Send(MevoCommands.CamConfigRequest());
                        }

                        break;
                    case 1:
                        if (m.Type == 0x82)
                        {
                            this._step = 2;
                            this.StartCamera(client);
                        }

                        break;
                    case 2:
                        if (m.Type == 0x95)
                        {
                            this.CameraStarted(client);
                        }

                        break;
                    case 3:
                        if (m.Type == 0x95)
                        {
                            this.IsComplete = true;
                        }

                        break;
                }
            }

            // When the start command is sent again if neither its answer nor the notification has come.
            private double _nextStartAt = double.MaxValue;
            private readonly MevoCameraConfig _config;
            private int _step;
            private readonly bool _streaming;
        }

        /// <summary>
        /// Disarms the controller and waits for its confirmations; if they do not come within the settle time after the
        /// command is answered, the disarm is assumed to have taken.
        /// </summary>
        private sealed class DisarmOp : MevoClient.Operation
        {
            public override string Name
            {
                get { return "disarming the Mevo"; }
            }

            public override void Start(MevoClient client)
            {
                client.Send(MevoCommands.AvrConfig(false));
            }

            /// <summary>Completes the disarm once the command was answered and the confirmations have not come within the settle time.</summary>
            public void CheckTimeout(double now)
            {
                if (this._step >= 1 && now >= this._settleDeadline)
                {
                    this.IsComplete = true;
                }
            }

            public override void Feed(MevoClient client, MevoClient.MevoMessage m)
            {
                switch (this._step)
                {
                    case 0:
                        // A refusal also counts as the answer to the disarm command; after that
                        // the disarm finishes either on its two confirmations or when the 3 second
                        // settle time runs out.
                        if (m.Source == MevoBus.Avr && (m.Type == 0x95 || m.Type == 0x94))
                        {
                            this._step = 1;
                            this._settleDeadline = client._clock() + MevoClient.DisarmSettleSeconds;
                        }

                        break;
                    case 1:
                        if (m.Type == 0xB1 || (m.Type == 0xE3 && m.Text.IndexOf("ARMED CANCELLED", StringComparison.Ordinal) >= 0))
                        {
                            this._step = 2;
                        }

                        break;
                    case 2:
                        if (m.Type == 0xB1 || (m.Type == 0xE3 && m.Text.IndexOf("System State", StringComparison.Ordinal) >= 0))
                        {
                            this.IsComplete = true;
                        }

                        break;
                }
            }

            private double _settleDeadline = double.MaxValue;
            private int _step;
        }

        private sealed class ArmOp : MevoClient.Operation
        {
            public int Refusals { get; private set; }
            public bool RefusedArmed { get { return this._refusedArmed; } }

            public ArmOp(bool recheck = false)
            {
                this._recheck = recheck;
            }

            // The reason this arm was decided as it was; written into LastArm for the bay to show.
            public string Describe()
            {
                string acted = this._refusedArmed ? "arm refused, radar says armed" : this._sent ? "arm command sent" : "found armed";
                return acted + "; radar " + this._radar + ", controller " + this._controller + (this.Refusals > 0 ? ", " + this.Refusals + " refusal" + (this.Refusals == 1 ? "" : "s") : "");
            }

            public override string Name
            {
                get { return "arming the Mevo"; }
            }

            public override MevoClient.Operation Fresh()
            {
                return new MevoClient.ArmOp(this._recheck);
            }

            public override void Start(MevoClient client)
            {
                client.Send(MevoCommands.StatusPoll(MevoBus.Dsp));
            }

            public override void Feed(MevoClient client, MevoClient.MevoMessage thisOne)
            {
                switch (this._step)
                {
                    case 0:
                        if (thisOne.Source == MevoBus.Dsp && thisOne.Type == 0xAA)
                        {
                            this._radar = MevoRead.DspState(thisOne.Payload);
                            // A radar state of 6 counts as armed only when nothing has forced a
                            // re-arm; after a disarm, a setup or a refused arm the command is sent
                            // even if the radar already reports 6.
                            this._gotArmed = this._radar == 6 && !client._mustArm;
                            this._step = 1;
                            client.Send(MevoCommands.StatusPoll(MevoBus.Avr));
                        }

                        break;
                    case 1:
                        if (!thisOne.SkipWithModeAck(MevoBus.Avr) && thisOne.Type == 0xAA)
                        {
                            // A controller status that cannot be read is kept as -1, which is not
                            // 0, so it does not cancel the radar's word.
                            this._controller = MevoRead.AvrStatus(thisOne.Payload)?.State ?? -1;
                            // A controller reporting state 0 is idle, so the radar's word alone is not taken.
                            if (this._controller == 0)
                            {
                                this._gotArmed = false;
                            }

                            // With the radar at 6, no forced re-arm and a non-idle controller, the
                            // arm command is skipped and only the camera status is awaited;
                            // otherwise the arm command goes out and step 2 waits for its answer.
                            this._step = this._gotArmed ? 3 : 2;
                            this._sent |= !this._gotArmed;
                            client.Send(this._gotArmed ? MevoCommands.StatusPoll(MevoBus.Pi) : MevoCommands.AvrConfig(true));
                        }

                        break;
                    case 2:
                        // The arming confirmation can come on any bus and at any time during this
                        // step, so it is gathered before the bus filter below.
                        this._gotArmed |= thisOne.IsArmedText;
                        if (thisOne.Source == MevoBus.Avr && !thisOne.IsArmNoise)
                        {
                            if (thisOne.Type == 0x94)
                            {
                                this.Refusals++;

                                // On a recheck with the radar saying armed, the refusal is taken as the radar already being armed.
                                if (this._recheck && this._radar == 6)
                                {
                                    this._refusedArmed = true;
                                    this._gotArmed = true;
                                    this._step = 3;
                                    client.Send(MevoCommands.StatusPoll(MevoBus.Pi));
                                    break;
                                }

                                // A plain refusal starts the whole arm again from the radar poll,
                                // so repeated refusals loop until the 90 second arm timeout fails
                                // the client.
                                this._gotArmed = false;
                                this._step = 0;
                                client.Send(MevoCommands.StatusPoll(MevoBus.Dsp));
                            }
                            else if (thisOne.Type == 0x95 && !thisOne.AcksSomethingElse)
                            {
                                this._step = 3;
                                client.Send(MevoCommands.StatusPoll(MevoBus.Pi));
                                // Without an arming confirmation yet, the radar is polled again so
                                // that a status of 6 in step 3 can stand in for the text
                                // confirmation.
                                if (!this._gotArmed)
                                {
                                    client.Send(MevoCommands.StatusPoll(MevoBus.Dsp));
                                }
                            }
                        }

                        break;
                    case 3:
                        this._gotPi |= thisOne.IsStatusFrom(MevoBus.Pi);
                        // Either the text confirmation or a radar status of 6 completes the arm,
                        // but only once the camera has answered too.
                        this._gotArmed |= thisOne.IsArmedText || (thisOne.IsStatusFrom(MevoBus.Dsp) && MevoRead.DspState(thisOne.Payload) == 6);
                        if (this._gotPi && this._gotArmed)
                        {
                            this.IsComplete = true;
                        }

                        break;
                }
            }

            // Set when the keepalive found the Mevo no longer waiting for a shot.
            private readonly bool _recheck;
            private int _step;
            private bool _gotPi;
            private bool _gotArmed;
            private bool _sent;
            private bool _refusedArmed;
            // What the radar and the controller answered, for Describe.
            private int _radar = -1;
            private int _controller = -1;
        }

        /// <summary>
        /// Polls the radar, the controller and the camera for their status between shots.
        /// </summary>
        private sealed class KeepaliveOp : MevoClient.Operation
        {
            public int DspState { get; private set; } = -1;
            public int AvrState { get; private set; } = -1;

            public override string Name
            {
                get { return "polling the Mevo"; }
            }

            public override void Start(MevoClient client)
            {
                client.Send(MevoCommands.StatusPoll(MevoBus.Dsp));
                client.Send(MevoCommands.StatusPoll(MevoBus.Avr));
                client.Send(MevoCommands.StatusPoll(MevoBus.Pi));
            }

            public override void Feed(MevoClient client, MevoClient.MevoMessage m)
            {
                if (m.IsStatusFrom(MevoBus.Dsp))
                {
                    this._dsp = true;
                    this.DspState = MevoRead.DspState(m.Payload);
                }

                if (m.IsStatusFrom(MevoBus.Avr))
                {
                    this._avr = true;
                    this.AvrState = MevoRead.AvrStatus(m.Payload)?.State ?? -1;
                }

                this._pi |= m.IsStatusFrom(MevoBus.Pi);
                this.IsComplete = this._dsp && this._avr && this._pi;
            }

            private bool _dsp;
            private bool _avr;
            private bool _pi;
        }

        private sealed class ShotOp : MevoClient.Operation
        {
            /// <summary>What the shot consists of once it is all read.</summary>
            public MevoShotData Data { get; }

            /// <summary>True once the arm after this shot was refused.</summary>
            public bool ArmRefused { get; private set; }

            public ShotOp(MevoShotData early)
            {
                this.Data = early ?? new MevoShotData();
            }

            public override string Name
            {
                get { return "reading the shot"; }
            }

            public override void Start(MevoClient client)
            {
                // When the flight was already collected before the processed message, the 3 second
                // drain starts now; otherwise it starts when the first flight arrives.
                if (this.Data.Flight != null)
                {
                    this._drainDeadline = client._clock() + MevoClient.DrainTimeoutSeconds;
                }

                // The shot data acknowledgement is always sent twice.
                client.Send(MevoCommands.ShotDataAck());
                client.Send(MevoCommands.ShotDataAck());
            }

            /// <summary>
            /// Records whatever part of a shot a message carries. Returns false for a message that carries none.
            /// </summary>
            public static bool Collect(MevoShotData data, MevoClient.MevoMessage message)
            {
                switch (message.Type)
                {
                    case 0xD4: data.Flight = MevoFlight.Read(message.Payload) ?? data.Flight; return true;
                    // Only the first estimate of a shot is kept.
                    case 0xE8: data.Estimate = data.Estimate ?? MevoFlight.ReadEstimate(message.Payload); return true;
                    case 0xED: data.Club = data.Club ?? MevoClub.Read(message.Payload); return true;
                    // A later spin reading replaces an earlier one.
                    case 0xEF: data.Spin = MevoSpin.Read(message.Payload) ?? data.Spin; return true;
                }

                return false;
            }

            /// <summary>Give up waiting for the shot's worth or the club result, and arm again with what is there.</summary>
            public void CheckTimeouts(MevoClient client, double now)
            {
                // With no flight ever received, the drain deadline stays unset, and the shot read
                // waits for the radar to go idle or for the 30 second operation timeout.
                if (this._step == 0 && now >= this._drainDeadline)
                {
                    this.SendArm(client);
                }
                else if (this._step == 1 && now >= this._clubDeadline)
                {
                    this.SendArm(client);
                }
            }

            public override void Feed(MevoClient client, MevoClient.MevoMessage m)
            {
                switch (this._step)
                {
                    case 0:
                        // The radar going idle ends the wait for the shot's writes.
                        if (m.Type == 0xE5 && m.Text.IndexOf("IDLE", StringComparison.Ordinal) >= 0)
                        {
                            this._step = 1;
                            this._clubDeadline = client._clock() + MevoClient.ClubResultTimeoutSeconds;
                            client.Send(MevoCommands.ShotResultRequest());
                        }
                        else if (MevoClient.ShotOp.Collect(this.Data, m))
                        {
                            // The first flight starts the drain timeout when it did not arrive before the shot was read.
                            if (m.Type == 0xD4 && this._drainDeadline == double.MaxValue)
                            {
                                this._drainDeadline = client._clock() + MevoClient.DrainTimeoutSeconds;
                            }
                        }

                        break;
                    case 1:
                        if (m.Type == 0xED)
                        {
                            // A club result collected earlier is kept over this one.
                            this.Data.Club = this.Data.Club ?? MevoClub.Read(m.Payload);
                            this.SendArm(client);
                        }

                        break;
                    case 2:
                        // A refusal of the arm still completes the shot, and Finish queues a fresh
                        // arm.
                        if (m.Source == MevoBus.Avr && m.Type == 0x94)
                        {
                            this.ArmRefused = true;
                            this.IsComplete = true;
                        }
                        else if (!m.SkipWithModeAck(MevoBus.Avr) && m.Type == 0x95 && !m.AcksSomethingElse)
                        {
                            this._step = 3;
                        }

                        break;
                    case 3:
                        // After the arm command is acknowledged, the shot is complete only on the
                        // arming confirmation text.
                        if (m.IsArmedText)
                        {
                            this.IsComplete = true;
                        }

                        break;
                }
            }

            private void SendArm(MevoClient client)
            {
                this._step = 2;
                this._drainDeadline = double.MaxValue;
                this._clubDeadline = double.MaxValue;
                client.Send(MevoCommands.AvrConfig(true));
            }

            private double _drainDeadline = double.MaxValue;
            private double _clubDeadline = double.MaxValue;
            private int _step;
        }
    }
}
