/*
 * Drives up to six projectors from a WPF view: a button label, or a choice in one of the value
 * lists, becomes a command string, and a worker sends that string to the selected connections
 * through the MIBELIAToViewsonic link. For button labels, the label is turned into an OpCodes
 * value and GetCommands builds the string from the lists in MIBELIAConfiguration; the value lists
 * instead send the chosen value with a fixed prefix. processCommandsThread runs on a Task, starts
 * a thread that calls processCommand with SelectedConnections, waits for it, then logs the replies
 * from getAnswers. ButtonEnabled is the shared gate for both commands: it is cleared before each
 * send and set again when a reply list comes back. MIBELIAConfig and MibeliaToViewsonic both have
 * to be assigned before anything is sent, and most setters serialise on the base class's _locker.
 */
using mibelia.Views.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;

namespace mibelia.ViewModels
{
    /// <summary>
    /// logger, _locker and OnPropertyChanged are used here but not declared in this class, so they
    /// come from MIBELIAViewModelBase. Setters that lock call other locking setters on the same
    /// thread, which works because the lock statement uses Monitor, and Monitor lets the owning
    /// thread enter again.
    /// </summary>
    public class DirectWallControlViewModel_Viewsonic : MIBELIAViewModelBase
    {
        /// <summary>
        /// Supplies the command lists, CommandDelay, ReadTimeout and CommunicationMethod. Many
        /// readers, including the worker thread, use it without taking _locker.
        /// </summary>
        MIBELIAConfiguration _mibeliaConfig;
        /// <summary>
        /// Null means there is nothing to send to. processCommandsThread re-reads this property on
        /// the worker, so reassigning it while a send is running changes which link gets the
        /// answers call.
        /// </summary>
        MIBELIAToViewsonic _mibeliaToViewsonic;

        /// <summary>
        /// Both commands are created once in the constructor and are never replaced. Each one's
        /// can-execute is ButtonEnabled, so they are enabled and disabled together.
        /// </summary>
        readonly DelegateCommand<string> _clickOnButtonCommand;
        readonly DelegateCommand<string> _clickOnToggleButtonCommand;
        bool _buttonEnabled;
        Visibility _allSelectionsVisibility = Visibility.Hidden;
        /// <summary>
        /// Holds one entry per selector slot, six in all. MibeliaToViewsonic replaces the whole
        /// collection, so bindings only see the new values through the property's change notice.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<System.Windows.Visibility> _selectionsVisibility = new System.Collections.ObjectModel.ObservableCollection<System.Windows.Visibility>
        {
            Visibility.Hidden,
            Visibility.Hidden,
            Visibility.Hidden,
            Visibility.Hidden,
            Visibility.Hidden,
            Visibility.Hidden,
        };
        /// <summary>
        /// True marks a slot as a target for the next send. The same collection instance is handed
        /// to processCommand, so elements flipped by the ALL toggle affect every later send.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<bool> _selectedConnections = new System.Collections.ObjectModel.ObservableCollection<bool>
        {
            false,
            false,
            false,
            false,
            false,
            false,
        };

        /// <summary>
        /// Buttons start disabled and stay that way until a MibeliaToViewsonic link is assigned.
        /// </summary>
        public DirectWallControlViewModel_Viewsonic()
        {
            logger.Info("belteTro VR-Wall management utility (Viewsonic)\n\n");

            _buttonEnabled = false;

            // The button's content string is the label that ProcessCommandSequence turns into an
            // opcode.
            _clickOnButtonCommand = new DelegateCommand<string>(s =>
            {
                ProcessCommandSequence(s);
            }, s =>
            {
                return ButtonEnabled;
            });

            // Only the content equal to SPALL has an effect in ProcessToggleButtonClick.
            _clickOnToggleButtonCommand = new DelegateCommand<string>(s =>
            {
                ProcessToggleButtonClick(s);
            }, s =>
            {
                return ButtonEnabled;
            });
        }

        string IconText { get { return "Viewsonic"; } }

        /// <summary>
        /// The setter locks but raises no change notice. Bindings on CommandDelay and ReadTimeout,
        /// which read through this object, keep showing their old values until one of those
        /// properties raises its own notice.
        /// </summary>
        public MIBELIAConfiguration MIBELIAConfig
        {
            get { return _mibeliaConfig; }
            set
            {
                lock (_locker)
                {
                    _mibeliaConfig = value;
                }
            }
        }

        /// <summary>
        /// Assigning the link rebuilds the selection state. All six slots are reset to hidden and
        /// unselected. Then each real connection is selected, and the per-projector selectors
        /// and the ALL toggle appear only when there are two or more connections. With one
        /// connection, for example, slot 0 is selected but nothing is shown. Assigning null leaves every slot cleared and
        /// buttons disabled.
        /// </summary>
        public MIBELIAToViewsonic MibeliaToViewsonic
        {
            get { return _mibeliaToViewsonic; }
            set
            {
                lock (_locker)
                {
                    _mibeliaToViewsonic = value;

                    // Commands are disabled while the slots are rebuilt. They are enabled again at
                    // the end only when the new link is non-null.
                    ButtonEnabled = false;
                    AllSelectionsVisibility = Visibility.Hidden;
                    // Fresh collections are filled and then assigned as a whole. Each replacement
                    // raises one property notice instead of six item notices.
                    System.Collections.ObjectModel.ObservableCollection<Visibility> sv = new System.Collections.ObjectModel.ObservableCollection<Visibility>();
                    System.Collections.ObjectModel.ObservableCollection<bool> conns = new System.Collections.ObjectModel.ObservableCollection<bool>();
                    for (int i = 0; i < 6; i++)
                    {
                        sv.Add(Visibility.Hidden);
                        conns.Add(false);
                    }
                    // The connection count is asked for on every pass. With three connections,
                    // slots 0 to 2 become selected and visible and slots 3 to 5 stay hidden and
                    // false.
                    for (int i = 0; _mibeliaToViewsonic != null && i < _mibeliaToViewsonic.GetNumConnections(); i++)
                    {
                        conns[i] = true;
                        if (_mibeliaToViewsonic.GetNumConnections() > 1)
                        {
                            sv[i] = Visibility.Visible;
                            AllSelectionsVisibility = Visibility.Visible;
                        }
                    }
                    // These two setters run while _locker is already held. Only
                    // SelectedConnections locks again, which is a re-entry on the same thread.
                    SelectedConnections = conns;
                    SelectionsVisibility = sv;
                    if (_mibeliaToViewsonic != null)
                        ButtonEnabled = true;
                }
            }
        }

        public int CommandDelay
        {
            // Without a configuration the delay reads as 0, so a binding shows 0 rather than
            // failing.
            get { if (MIBELIAConfig != null) return MIBELIAConfig.CommandDelay; else return 0; }
            set
            {
                lock (_locker)
                {
                    // With no configuration the value is dropped and no notice is raised, so the
                    // view keeps whatever it showed before.
                    if (MIBELIAConfig != null)
                    {
                        MIBELIAConfig.CommandDelay = value;
                        if (!CommandDelayValues.Contains(value.ToString()))
                        {
                        }
                        OnPropertyChanged(new PropertyChangedEventArgs("CommandDelay"));
                    }
                }
            }
        }

        public int ReadTimeout
        {
            // Reads 0 when no configuration is set, like CommandDelay.
            get { if (MIBELIAConfig != null) return MIBELIAConfig.ReadTimeout; else return 0; }
            set
            {
                lock (_locker)
                {
                    // As with CommandDelay, a null configuration makes this setter do nothing at
                    // all.
                    if (MIBELIAConfig != null)
                    {
                        MIBELIAConfig.ReadTimeout = value;
                        if (!ReadTimeoutValues.Contains(value.ToString()))
                        {
                        }
                        OnPropertyChanged(new PropertyChangedEventArgs("ReadTimeout"));
                    }
                }
            }
        }

        /// <summary>
        /// This setter takes no lock and raises its notice on the calling thread. It is called
        /// while _locker is already held inside MibeliaToViewsonic.
        /// </summary>
        public Visibility AllSelectionsVisibility
        {
            get { return _allSelectionsVisibility; }
            set
            {
                _allSelectionsVisibility = value;
                OnPropertyChanged(new PropertyChangedEventArgs("AllSelectionsVisibility"));
            }
        }

        /// <summary>
        /// Takes no lock. The only caller in this class is the MibeliaToViewsonic setter, which
        /// already holds _locker.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Visibility> SelectionsVisibility
        {
            get { return _selectionsVisibility; }
            set
            {
                _selectionsVisibility = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectionsVisibility"));
            }
        }

        /// <summary>
        /// Assigning a new collection raises a property notice. Changing an element in place, as
        /// the ALL toggle does, raises only the collection's own change notice.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<bool> SelectedConnections
        {
            get { return _selectedConnections; }
            set
            {
                lock (_locker)
                {
                    _selectedConnections = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedConnections"));
                }
            }

        }


        /// <summary>
        /// INVALID is -1 and DIRECT is 0, and the rest count up from REFRESH = 1 in declaration
        /// order. Member names matter in two places: ProjectorState.Update picks its field by the
        /// name's prefix, and the Description texts are what the indexer returns.
        /// </summary>
        public enum OpCodes
        {
            INVALID = -1,
            DIRECT = 0,
            /// <summary>
            /// GetCommands has no case for REFRESH, so it yields an empty command string, and that
            /// empty string is what gets passed to processCommand.
            /// </summary>
            [System.ComponentModel.Description("Refresh")]
            REFRESH,
            [System.ComponentModel.Description("Power ON")]
            POWER_ON,
            [System.ComponentModel.Description("Power OFF")]
            POWER_OFF,
            [System.ComponentModel.Description("Power ?")]
            POWER_GET,

            /// <summary>
            /// Sends the configured PowerONCommands list, not the POWER_ON list.
            /// </summary>
            [System.ComponentModel.Description("Boot CMDs")]
            BOOT_CMDS,

            [System.ComponentModel.Description("Lamp NRM")]
            LAMP_NORMAL,
            [System.ComponentModel.Description("Lamp ECO")]
            LAMP_ECO,
            [System.ComponentModel.Description("Lamp ?")]
            LAMP_GET,

            [System.ComponentModel.Description("3D ON")]
            _3D_ON,
            [System.ComponentModel.Description("3D OFF")]
            _3D_OFF,
            [System.ComponentModel.Description("3D ?")]
            _3D_GET,
            [System.ComponentModel.Description("3D Swap ON")]
            _3D_SWAP_ON,
            [System.ComponentModel.Description("3D Swap OFF")]
            _3D_SWAP_OFF,
            [System.ComponentModel.Description("3D Swap ?")]
            _3D_SWAP_GET,
            [System.ComponentModel.Description("3D Resync")]
            _3D_RESYNC,

            /// <summary>
            /// The VMUTE members read the BLANK, UNBLANK and GETBLANKSTATE lists in GetCommands.
            /// </summary>
            [System.ComponentModel.Description("VMute ON")]
            VMUTE_ON,
            [System.ComponentModel.Description("VMute OFF")]
            VMUTE_OFF,
            [System.ComponentModel.Description("VMute ?")]
            VMUTE_GET,

            [System.ComponentModel.Description("Mono Real")]
            MONO_REAL,
            [System.ComponentModel.Description("Mono Dynamic")]
            MONO_DYN,
            [System.ComponentModel.Description("Mono Default")]
            MONO_DEFAULT,
            [System.ComponentModel.Description("Mono Photo")]
            MONO_PHOTO,
            [System.ComponentModel.Description("Mono Slides")]
            MONO_PRESENTATION,

            [System.ComponentModel.Description("Stereo")]
            STEREO_REAL,
            [System.ComponentModel.Description("Stereo Dynamic")]
            STEREO_DYN,

            /// <summary>
            /// Sends the stereo-mode query followed by the image-mode query in one string.
            /// </summary>
            [System.ComponentModel.Description("ViewMode ?")]
            VIEWMODE_GET,

            [System.ComponentModel.Description("3D FrameSeq")]
            _3D_FS,
            [System.ComponentModel.Description("3D SideBySide")]
            _3D_SBS,

            /// <summary>
            /// Picture-mode labels do not match their member names; CMODE_SIMULATOR is shown as
            /// "Photo", for example. These attributes are the only link between label and member.
            /// </summary>
            [System.ComponentModel.Description("Default")]
            CMODE_SRGB,
            [System.ComponentModel.Description("Photo")]
            CMODE_SIMULATOR,
            [System.ComponentModel.Description("Movie")]
            CMODE_MOVIE,
            [System.ComponentModel.Description("Brightest")]
            CMODE_BRIGHT,
            [System.ComponentModel.Description("Presentation")]
            CMODE_PRESENTATION,
            [System.ComponentModel.Description("User")]
            CMODE_USER,
            [System.ComponentModel.Description("PictureMode ?")]
            CMODE_GET,


            [System.ComponentModel.Description("Bri +")]
            BRI_INC,
            [System.ComponentModel.Description("Bri -")]
            BRI_DEC,
            [System.ComponentModel.Description("Bri ?")]
            BRI_GET,
            [System.ComponentModel.Description("Cont +")]
            CONT_INC,
            [System.ComponentModel.Description("Cont -")]
            CONT_DEC,
            [System.ComponentModel.Description("Cont ?")]
            CONT_GET,
            [System.ComponentModel.Description("Sharp +")]
            SHARP_INC,
            [System.ComponentModel.Description("Sharp -")]
            SHARP_DEC,
            [System.ComponentModel.Description("Sharp ?")]
            SHARP_GET,
            [System.ComponentModel.Description("Sat +")]
            SAT_INC,
            [System.ComponentModel.Description("Sat -")]
            SAT_DEC,
            [System.ComponentModel.Description("Sat ?")]
            SAT_GET,
            [System.ComponentModel.Description("Gain +")]
            GAIN_INC,
            [System.ComponentModel.Description("Gain -")]
            GAIN_DEC,
            [System.ComponentModel.Description("Gain ?")]
            GAIN_GET,
            [System.ComponentModel.Description("Hue +")]
            HUE_INC,
            [System.ComponentModel.Description("Hue -")]
            HUE_DEC,
            [System.ComponentModel.Description("Hue ?")]
            HUE_GET,
            [System.ComponentModel.Description("Gamma ?")]
            GAMMA_GET,
            [System.ComponentModel.Description("CTemp ?")]
            CTEMP_GET,
            [System.ComponentModel.Description("BColr ?")]
            BCOLR_GET,

            /// <summary>
            /// SEND sends the free text held in SAUXCMD.
            /// </summary>
            [System.ComponentModel.Description("Send")]
            SEND
        }

        /// <summary>
        /// Gives the view an opcode's Description text. DIRECT and INVALID have no Description
        /// attribute.
        /// </summary>
        public string this[OpCodes opcode]
        {
            get { return mibelia.Views.Helpers.EnumHelpers.GetDescription(opcode); }
        }

        /// <summary>
        /// Reset to INVALID at the start of each ProcessCommandSequence. The setter locks but
        /// raises no notice.
        /// </summary>
        OpCodes _opCode = OpCodes.INVALID;
        public OpCodes OpCode
        {
            get { return _opCode; }
            set
            {
                lock (_locker)
                {
                    _opCode = value;
                }
            }
        }

        /// <summary>
        /// Turns a button label back into an opcode through EnumHelpers.GetValue.
        /// ProcessCommandSequence treats an INVALID result as "do nothing and re-enable the
        /// buttons".
        /// </summary>
        OpCodes GetOpCode(string label)
        {
            return mibelia.Views.Helpers.EnumHelpers.GetValue<OpCodes>(label);
        }

        /// <summary>
        /// Returns all configured strings for an opcode, joined by single spaces. An opcode with no
        /// case, or an empty list, yields an empty string. This needs MIBELIAConfig to be set,
        /// because every list case dereferences it.
        /// </summary>
        private string GetCommands(OpCodes op)
        {
            // DIRECT, INVALID, REFRESH and any value without a case fall through to this empty
            // string. For DIRECT, processCommandsThread uses its directCommand argument instead of
            // calling here.
            string cmds = string.Empty;
            switch (op)
            {
                default:
                    break;

                case OpCodes.POWER_ON:
                    // Each list case joins the configured strings with spaces; a list of "A" and
                    // "B", for example, becomes "A B".
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsPOWERON);
                    break;
                case OpCodes.POWER_OFF:
                    cmds = cmds = stringArrayToSingleString(MIBELIAConfig.CmdsPOWEROFF);
                    break;
                case OpCodes.POWER_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsGETPOWERSTATE);
                    break;

                case OpCodes.BOOT_CMDS:
                    // BOOT_CMDS reuses the boot list from the configuration, so it sends the same
                    // strings as that list.
                    cmds = stringArrayToSingleString(MIBELIAConfig.PowerONCommands);
                    break;

                case OpCodes._3D_ON:
                    cmds = stringArrayToSingleString(MIBELIAConfig.Cmds3DON);
                    break;
                case OpCodes._3D_OFF:
                    cmds = stringArrayToSingleString(MIBELIAConfig.Cmds3DOFF);
                    break;
                case OpCodes._3D_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsGETSTEREOMODE);
                    break;
                case OpCodes._3D_SWAP_ON:
                    cmds = stringArrayToSingleString(MIBELIAConfig.Cmds3DSWAPEYES_ON);
                    break;
                case OpCodes._3D_SWAP_OFF:
                    cmds = stringArrayToSingleString(MIBELIAConfig.Cmds3DSWAPEYES_OFF);
                    break;
                case OpCodes._3D_SWAP_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsGET3DSWAPEYES);
                    break;
                case OpCodes._3D_RESYNC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.Cmds3DRESYNC);
                    break;

                case OpCodes.LAMP_NORMAL:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsLAMPMODENORMAL);
                    break;
                case OpCodes.LAMP_ECO:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsLAMPMODEECO);
                    break;
                case OpCodes.LAMP_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsGETLAMPMODE);
                    break;

                case OpCodes.VMUTE_ON:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsBLANK);
                    break;
                case OpCodes.VMUTE_OFF:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUNBLANK);
                    break;
                case OpCodes.VMUTE_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsGETBLANKSTATE);
                    break;

                case OpCodes.MONO_REAL:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsMONOREAL);
                    break;
                case OpCodes.MONO_DYN:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsMONODYNAMIC);
                    break;
                case OpCodes.MONO_DEFAULT:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsMONODEFAULT);
                    break;
                case OpCodes.MONO_PHOTO:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsMONOPHOTO);
                    break;
                case OpCodes.MONO_PRESENTATION:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsMONOPRESENTATION);
                    break;

                case OpCodes.STEREO_REAL:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsSTEREOREAL);
                    break;
                case OpCodes.STEREO_DYN:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsSTEREODYNAMIC);
                    break;

                case OpCodes.VIEWMODE_GET:
                    // Copying into a new List keeps AddRange from growing the configuration's
                    // stereo-mode list on every call. This case needs both lists to be non-null,
                    // because the List constructor and AddRange throw on null where
                    // stringArrayToSingleString does not.
                    List<string> vm = new List<string>(MIBELIAConfig.CmdsGETSTEREOMODE);
                    List<string> tmp = MIBELIAConfig.CmdsGETIMAGEMODE;
                    vm.AddRange(tmp);
                    cmds = stringArrayToSingleString(vm);
                    break;

                case OpCodes._3D_FS:
                    cmds = stringArrayToSingleString(MIBELIAConfig.Cmds3DFS);
                    break;
                case OpCodes._3D_SBS:
                    cmds = stringArrayToSingleString(MIBELIAConfig.Cmds3DSBS);
                    break;

                case OpCodes.CMODE_SRGB:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsVMSRGB);
                    break;
                case OpCodes.CMODE_SIMULATOR:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsVMSIMULATOR);
                    break;
                case OpCodes.CMODE_MOVIE:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsVMVIDEO);
                    break;
                case OpCodes.CMODE_BRIGHT:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsVMBRIGHTEST);
                    break;
                case OpCodes.CMODE_PRESENTATION:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsVMPRESENTATION);
                    break;
                case OpCodes.CMODE_USER:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsVMUSER);
                    break;
                case OpCodes.CMODE_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsVMSTATE);
                    break;

                case OpCodes.BRI_INC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMBRIINC);
                    break;
                case OpCodes.BRI_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMBRIGET);
                    break;
                case OpCodes.BRI_DEC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMBRIDEC);
                    break;

                case OpCodes.CONT_INC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMCONTINC);
                    break;
                case OpCodes.CONT_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMCONTGET);
                    break;
                case OpCodes.CONT_DEC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMCONTDEC);
                    break;

                case OpCodes.SHARP_INC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMSHARPINC);
                    break;
                case OpCodes.SHARP_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMSHARPGET);
                    break;
                case OpCodes.SHARP_DEC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMSHARPDEC);
                    break;

                case OpCodes.SAT_INC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMSATINC);
                    break;
                case OpCodes.SAT_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMSATGET);
                    break;
                case OpCodes.SAT_DEC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMSATDEC);
                    break;

                case OpCodes.GAIN_INC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMGAININC);
                    break;
                case OpCodes.GAIN_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMGAINGET);
                    break;
                case OpCodes.GAIN_DEC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMGAINDEC);
                    break;

                case OpCodes.HUE_INC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMHUEINC);
                    break;
                case OpCodes.HUE_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMHUEGET);
                    break;
                case OpCodes.HUE_DEC:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMHUEDEC);
                    break;

                case OpCodes.GAMMA_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMGAMMAGET);
                    break;
                case OpCodes.CTEMP_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMCTGET);
                    break;
                case OpCodes.BCOLR_GET:
                    cmds = stringArrayToSingleString(MIBELIAConfig.CmdsUMBCGET);
                    break;

                case OpCodes.SEND:
                    // Taken as typed, with no joining. The initial text "enter command" is sent
                    // as-is if it was never edited.
                    cmds = SAUXCMD;
                    break;
            }
            return cmds;
        }

        /// <summary>
        /// Runs the action on the UI thread and returns only after it has finished. Off that thread
        /// it goes through Dispatcher.Invoke, and on that thread it calls the action directly.
        /// Application.Current has to exist when this is called.
        /// </summary>
        public void DispatchIfNecessary(Action action)
        {
            if (!Application.Current.Dispatcher.CheckAccess())
                Application.Current.Dispatcher.Invoke(action);
            else
                action.Invoke();
        }

        // LAMP
        System.Collections.ObjectModel.ObservableCollection<string> _lampValues = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "NRM",
            "ECO",
            "DYN",
            "20",
            "40",
            "60",
            "80",
            "100",
        };
        /// <summary>
        /// Replacing the list raises one notice so a bound list picks up the new items.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> LampValues
        {
            get { return _lampValues; }
            set
            {
                lock (_locker)
                {
                    _lampValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("LampValues")); // notify any binding that item list has changed
                }
            }
        }

        /// <summary>
        /// Starts empty, so a send happens only after a real choice.
        /// </summary>
        string _selectedLampValue = string.Empty;
        /// <summary>
        /// Choosing a value sends it at once as a direct command, with no button press.
        /// </summary>
        public string SelectedLampValue
        {
            get { return _selectedLampValue; }
            set
            {
                lock (_locker)
                {
                    _selectedLampValue = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        OpCodes op = OpCodes.DIRECT;
                        // Choosing "ECO" sends "LAMP_ECO", and choosing "60" sends "LAMP_60". The
                        // string goes to the link unchanged and never passes through GetCommands.
                        string _commands = "LAMP_" + value;
                        logger.Info(string.Format("Processing command(s): {0}\n", _commands));
                        // Buttons are disabled before the task starts. The worker sets
                        // ButtonEnabled back to true only when a reply list is returned, so on the
                        // early exits and error paths the buttons stay disabled until something
                        // else sets it.
                        ButtonEnabled = false;
                        // The task is started while _locker is held but runs without it.
                        // processCommandsThread therefore reads MibeliaToViewsonic and
                        // MIBELIAConfig unsynchronised.
                        var task = new Task(() => processCommandsThread(op, _commands));
                        task.Start();
                    }
                    // A null or empty value clears the stored choice without sending anything, but
                    // the notice is still raised.
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedLampValue"));
                }
            }
        }

        // Gamma
        System.Collections.ObjectModel.ObservableCollection<string> _gammaValues = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "18",
            "20",
            "22",
            "235",
            "25",
            "SRGB",
            "CUB",
        };
        /// <summary>
        /// Choices for the gamma selector; each one is sent with a "GAMMA_" prefix.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> GammaValues
        {
            get { return _gammaValues; }
            set
            {
                lock (_locker)
                {
                    _gammaValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("GammaValues"));
                }
            }
        }
        string _selectedGammaValue = string.Empty;
        public string SelectedGammaValue
        {
            get { return _selectedGammaValue; }
            set
            {
                lock (_locker)
                {
                    _selectedGammaValue = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        OpCodes op = OpCodes.DIRECT;
                        // Choosing "235" sends "GAMMA_235". As with the lamp selector, there is no
                        // config lookup and no check that the value is in GammaValues.
                        string _commands = "GAMMA_" + value;
                        logger.Info(string.Format("Processing command(s): {0}\n", _commands));
                        ButtonEnabled = false;
                        var task = new Task(() => processCommandsThread(op, _commands));
                        task.Start();
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedGammaValue"));
                }
            }
        }

        // Color Temperature
        System.Collections.ObjectModel.ObservableCollection<string> _ctValues = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "5600",
            "6500",
            "9000",
        };
        /// <summary>
        /// Choices for the colour-temperature selector; "6500", for example, becomes "CTEMP_6500".
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> CTValues
        {
            get { return _ctValues; }
            set
            {
                lock (_locker)
                {
                    _ctValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CTValues"));
                }
            }
        }
        string _selectedCTValue = string.Empty;
        /// <summary>
        /// Same pattern as the lamp selector, with the prefix "CTEMP_".
        /// </summary>
        public string SelectedCTValue
        {
            get { return _selectedCTValue; }
            set
            {
                lock (_locker)
                {
                    _selectedCTValue = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        OpCodes op = OpCodes.DIRECT;
                        string _commands = "CTEMP_" + value;
                        logger.Info(string.Format("Processing command(s): {0}\n", _commands));
                        ButtonEnabled = false;
                        var task = new Task(() => processCommandsThread(op, _commands));
                        task.Start();
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedCTValue"));
                }
            }
        }

        // Brilliant color
        System.Collections.ObjectModel.ObservableCollection<string> _bcValues = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "OFF",
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
        };
        /// <summary>
        /// Choices for the BCOLR selector, from "OFF" to "10".
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> BCValues
        {
            get { return _bcValues; }
            set
            {
                lock (_locker)
                {
                    _bcValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("BCValues"));
                }
            }
        }
        string _selectedBCValue = string.Empty;
        /// <summary>
        /// Like the colour-temperature selector, with the prefix "BCOLR_".
        /// </summary>
        public string SelectedBCValue
        {
            get { return _selectedBCValue; }
            set
            {
                lock (_locker)
                {
                    _selectedBCValue = value;
                    if (!string.IsNullOrEmpty(value))
                    {
                        OpCodes op = OpCodes.DIRECT;
                        // Choosing "OFF" sends "BCOLR_OFF".
                        string _commands = "BCOLR_" + value;
                        logger.Info(string.Format("Processing command(s): {0}\n", _commands));
                        ButtonEnabled = false;
                        var task = new Task(() => processCommandsThread(op, _commands));
                        task.Start();
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedBCValue"));
                }
            }
        }

        // Command Delay
        System.Collections.ObjectModel.ObservableCollection<string> _commandDelayValues = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "0",
            "10",
            "50",
            "100",
            "250",
            "500",
            "1000",
            "2500",
            "5000",
            "10000",
            "25000",
            "60000",
        };
        /// <summary>
        /// Offered to the view as delay choices. The chosen string is parsed back into an int by
        /// SelectedCommandDelay and stored in the configuration.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> CommandDelayValues
        {
            get { return _commandDelayValues; }
            set
            {
                lock (_locker)
                {
                    _commandDelayValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CommandDelayValues"));
                }
            }
        }
        string _selectedCommandDelay = string.Empty;
        /// <summary>
        /// The string must parse as an int, or Int32.Parse throws inside the setter.
        /// </summary>
        public string SelectedCommandDelay
        {
            get { return _selectedCommandDelay; }
            set
            {
                lock (_locker)
                {
                    // The string is stored before parsing. If Int32.Parse throws, the new text
                    // stays stored, CommandDelay keeps its old value and no notice for
                    // SelectedCommandDelay is raised.
                    _selectedCommandDelay = value;
                    // The CommandDelay setter drops the value when no configuration is set, so the
                    // selection can change while the configured delay does not.
                    CommandDelay = Int32.Parse(_selectedCommandDelay);
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedCommandDelay"));
                }
            }
        }
        // Read Timeout
        System.Collections.ObjectModel.ObservableCollection<string> _readTimeoutValues = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "0",
            "10",
            "50",
            "100",
            "250",
            "500",
            "1000",
            "2500",
            "5000",
            "10000",
            "25000",
            "60000",
        };
        /// <summary>
        /// Replacing the list also re-applies the current read-timeout selection, if one was made.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ReadTimeoutValues
        {
            get { return _readTimeoutValues; }
            set
            {
                lock (_locker)
                {
                    _readTimeoutValues = value;
                    // The selection starts as an empty string, so TryParse fails and the
                    // configured timeout stays as it is until an int has been chosen.
                    if (Int32.TryParse(_selectedReadTimeout, out int readTimeout))
                        ReadTimeout = readTimeout;
                    OnPropertyChanged(new PropertyChangedEventArgs("ReadTimeoutValues"));
                }
            }
        }
        string _selectedReadTimeout = string.Empty;
        /// <summary>
        /// The value must parse as an int, as with the command delay.
        /// </summary>
        public string SelectedReadTimeout
        {
            get { return _selectedReadTimeout; }
            set
            {
                lock (_locker)
                {
                    // Stored before the parse, as in SelectedCommandDelay. A text that does not
                    // parse leaves ReadTimeout unchanged and throws out of the setter.
                    _selectedReadTimeout = value;
                    ReadTimeout = Int32.Parse(_selectedReadTimeout);
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedReadTimeout"));
                }
            }
        }

        /// <summary>
        /// Exposed for binding. Both commands are built in the constructor and never reassigned.
        /// </summary>
        public DelegateCommand<string> ClickOnButtonCommand { get { return _clickOnButtonCommand; } }
        public DelegateCommand<string> ClickOnToggleButtonCommand { get { return _clickOnToggleButtonCommand; } }

        /// <summary>
        /// Both commands' can-execute state is refreshed here; the toggle command is also
        /// refreshed when ButtonSPALLChecked changes.
        /// </summary>
        public bool ButtonEnabled
        {
            get { return _buttonEnabled; }
            set
            {
                lock (_locker)
                {
                    // Called from both the UI thread and the worker task, so the notice and the
                    // can-execute refresh are raised on whichever thread sets the value.
                    _buttonEnabled = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ButtonEnabled"));
                    if (_clickOnButtonCommand != null)
                        _clickOnButtonCommand.RaiseCanExecuteChanged();
                    if (_clickOnToggleButtonCommand != null)
                        _clickOnToggleButtonCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Runs on a Task started by a button or selector. It picks the command string, sends it
        /// through a dedicated thread and waits for that thread, then logs the replies and
        /// re-enables the buttons. An opcode other than DIRECT goes through GetCommands here, on
        /// the worker, so the strings come from the configuration as it is at send time.
        /// </summary>
        void processCommandsThread(OpCodes op, string directCommand)
        {
            // A missing link or an INVALID opcode ends the call before anything is sent, and
            // ButtonEnabled is not touched.
            if (MibeliaToViewsonic == null)
                return;
            if (op == OpCodes.INVALID)
                return;

            string commands = string.Empty;
            if (op != OpCodes.DIRECT)
                commands = GetCommands(op);
            else
                commands = directCommand;

            Thread thread = null;

            // Dereferences MIBELIAConfig without a null check, so a configuration has to be set
            // before any send. Methods 0 to 5 end the call silently. Methods 6, 7 and 9 create the
            // send thread. Any other value, 8 for example, leaves thread null and reaches the
            // error log below.
            switch (MIBELIAConfig.CommunicationMethod)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                    return; // should not happen!

                case 6:
                case 7:
                case 9:
                    // The lambda reads SelectedConnections when the thread runs, so it passes the
                    // collection instance current at that moment.
                    thread = new Thread(() => MibeliaToViewsonic.processCommand(commands, SelectedConnections));
                    break;
            }

            // An unlisted communication method leads here. The error is logged and the buttons
            // stay disabled.
            if (thread == null)
            {
                logger.Error(string.Format("Error when creating the communication threads.\n\n"));
            }
            else
            {
                thread.Start();
                // Join blocks this worker until processCommand returns. Answers are collected only
                // after the whole send has finished.
                thread.Join();

                List<Tuple<string, string>> resultList = null;
                // Replies are fetched for the methods that sent: 6, 7 and 9.
                switch (MIBELIAConfig.CommunicationMethod)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                        return; // should never happen

                    case 6:
                    case 7:
                    case 9:
                        // Answers are fetched only for the methods that sent. Each pair is logged
                        // as "Item1: Item2".
                        resultList = MibeliaToViewsonic.getAnswers();
                        break;
                }
                // Without a reply list the buttons stay disabled, as on the other error paths.
                if (resultList == null)
                {
                    logger.Error("Error in reading the answers");
                }
                else
                {
                    foreach (var result in resultList)
                        logger.Info(string.Format("\t --> {0}: {1} \n", result.Item1, result.Item2));
                    // An empty list is still a success: "Finished." is logged and the buttons are
                    // enabled again.
                    logger.Info(string.Format("Finished.\n\n"));

                    if (resultList.Count > 0)
                    {
                        foreach (var result in resultList)
                        {
                            if (op == OpCodes.DIRECT)
                            {
                                string res = directCommand;
                                if (res.StartsWith("GAMMA"))
                                    op = OpCodes.GAMMA_GET;
                                if (res.StartsWith("CTEMP"))
                                    op = OpCodes.CTEMP_GET;
                                if (res.StartsWith("BCOLR"))
                                    op = OpCodes.BCOLR_GET;
                            }
                        }
                    }

                    ButtonEnabled = true;
                }
            }
        }

        /// <summary>
        /// Joins configuration strings with single spaces. Null or empty input gives an empty
        /// string, one item is returned as it is, and ["A","B","C"] gives "A B C". The count check
        /// matters because Aggregate throws on an empty sequence.
        /// </summary>
        private string stringArrayToSingleString(List<string> sa)
        {
            if (sa == null)
                return string.Empty;
            else if (sa.Count > 1)
                return sa.Aggregate((a, b) => a + " " + b);
            else if (sa.Count == 1)
                return sa[0];
            return string.Empty;
        }

        /// <summary>
        /// Free text for the DIRECT and SEND paths, sent as typed. The initial placeholder is sent
        /// unchanged if the user never edits it.
        /// </summary>
        string _sauxcmd = "enter command";
        public string SAUXCMD
        {
            get { return _sauxcmd; }
            set
            {
                lock (_locker)
                {
                    _sauxcmd = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SAUXCMD"));
                }
            }
        }

        /// <summary>
        /// Holds one projector's last known reply per setting, as display strings.
        /// </summary>
        public class ProjectorState
        {
            public string ID { get; set; }
            public string power { get; set; }
            public string lamp { get; set; }
            public string vmute { get; set; }

            public string picturemode { get; set; }
            public string stereo { get; set; }
            public string gamma { get; set; }

            public string brightness { get; set; }
            public string contrast { get; set; }
            public string hue { get; set; }
            public string saturation { get; set; }
            public string gain { get; set; }
            public string sharpness { get; set; }

            public string colortemperature { get; set; }
            public string brillantcolor { get; set; }

            /// <summary>
            /// Normalises a reply and stores it in the field chosen by the opcode name's prefix.
            /// </summary>
            public void Update(OpCodes op, string s)
            {
                // A null or empty reply changes no field.
                if (this == null || s == null || s.Length == 0)
                    return;

                // A reply ending in "(unavailable)" is stored as "N/A". One ending in "(general)",
                // "invalid command" or "unknown error" is stored as "ERR". Anything else is stored
                // verbatim.
                if (s.EndsWith("(unavailable)"))
                    s = "N/A";
                if (s.EndsWith("(general)") || s.EndsWith("invalid command") || s.EndsWith("unknown error"))
                    s = "ERR";

                // The tests are separate ifs, but no member name starts with two of these
                // prefixes, so at most one field changes. _3D_SWAP_GET, for example, updates
                // stereo. Names with none of these prefixes, such as MONO_REAL, STEREO_DYN,
                // VIEWMODE_GET, BOOT_CMDS or SEND, update no field.
                string op_str = op.ToString();
                if (op_str.StartsWith("POWER"))
                    power = s;
                if (op_str.StartsWith("LAMP"))
                    lamp = s;
                if (op_str.StartsWith("VMUTE"))
                    vmute = s;
                if (op_str.StartsWith("CMODE"))
                    picturemode = s;
                if (op_str.StartsWith("_3D"))
                    stereo = s;
                if (op_str.StartsWith("GAMMA"))
                    gamma = s;
                if (op_str.StartsWith("BRI"))
                    brightness = s;
                if (op_str.StartsWith("CONT"))
                    contrast = s;
                if (op_str.StartsWith("HUE"))
                    hue = s;
                if (op_str.StartsWith("SAT"))
                    saturation = s;
                if (op_str.StartsWith("GAIN"))
                    gain = s;
                if (op_str.StartsWith("SHARP"))
                    sharpness = s;
                if (op_str.StartsWith("CTEMP"))
                    colortemperature = s;
                if (op_str.StartsWith("BCOLR"))
                    brillantcolor = s;
            }
        }

        /// <summary>
        /// Handles a command button. It disables the buttons, resolves the label, logs what will be
        /// sent and starts the worker task. An unrecognised label only re-enables the buttons.
        /// </summary>
        void ProcessCommandSequence(string buttonContent)
        {
            // Set before taking _locker; the ButtonEnabled setter takes the lock itself.
            ButtonEnabled = false;
            OpCode = OpCodes.INVALID;

            lock (_locker)
            {
                OpCodes op = GetOpCode(buttonContent);

                if (op != OpCodes.INVALID)
                {
                    string _commands = string.Empty;
                    // Only DIRECT captures SAUXCMD here. For any other opcode _commands stays
                    // empty and the worker builds the string itself.
                    if (op == OpCodes.DIRECT)
                    {
                        _commands = SAUXCMD;
                        logger.Info(string.Format("Processing command(s): {0}\n", _commands));
                    }
                    else
                        logger.Info(string.Format("Processing command(s): {0}\n", GetCommands(op)));

                    // op and _commands are locals captured by the lambda, so later clicks cannot
                    // change what this task sends.
                    var task = new Task(() => processCommandsThread(op, _commands));
                    task.Start();
                }
                else
                    ButtonEnabled = true;
            }
        }

        /// <summary>
        /// The text of the ALL toggle. ProcessToggleButtonClick compares button content with this
        /// value, so changing it changes which button selects all slots.
        /// </summary>
        string _sPALL = "ALL";
        public string SPALL
        {
            get { return _sPALL; }
            set
            {
                lock (_locker)
                {
                    _sPALL = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SPALL"));
                }
            }
        }

        /// <summary>
        /// Labels for the six per-slot selectors, matching the six entries of SelectionsVisibility
        /// and SelectedConnections.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<string> _sPi = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "P_1",
            "P_2",
            "P_3",
            "P_4",
            "P_5",
            "P_6"
        };
        public System.Collections.ObjectModel.ObservableCollection<string> SPi
        {
            get { return _sPi; }
            set
            {
                lock (_locker)
                {
                    _sPi = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SPi"));
                }
            }
        }

        /// <summary>
        /// True means the next ALL click selects every slot. The setter raises no property notice
        /// and only refreshes the toggle command.
        /// </summary>
        bool _buttonSPALLChecked = true;
        public bool ButtonSPALLChecked
        {
            get { return _buttonSPALLChecked; }
            set
            {
                lock (_locker)
                {
                    _buttonSPALLChecked = value;
                    if (_clickOnToggleButtonCommand != null)
                        _clickOnToggleButtonCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Only the content equal to SPALL has an effect; any other content, P_1 for example,
        /// changes nothing here.
        /// </summary>
        void ProcessToggleButtonClick(string buttonContent)
        {
            lock (_locker)
            {
                if (buttonContent == SPALL)
                {
                    if (ButtonSPALLChecked)
                    {
                        // Each assignment replaces one element in place. All six slots are
                        // written, including those with no connection behind them.
                        for (int i = 0; i < SelectedConnections.Count; i++)
                            SelectedConnections[i] = true;
                    }
                    else
                    {
                        for (int i = 0; i < SelectedConnections.Count; i++)
                            SelectedConnections[i] = false;
                    }
                    // The flag flips after each click. Starting from true, the first click selects
                    // all slots and sets it to false, and the second click clears them all and
                    // sets it back to true.
                    ButtonSPALLChecked = !ButtonSPALLChecked;
                }
            }
        }
    }
}
