/*
 * Wires the window's controls to the program's logger, port lists and a Viewsonic wall view model,
 * builds the wall's command buttons and projector checkboxes in code, and starts the snake server
 * on the configured address. The server is stopped when the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using mibelia.ViewModels;
using OpCodes = mibelia.ViewModels.DirectWallControlViewModel_Viewsonic.OpCodes;

namespace mibelia.Views
{
    /// <summary>
    /// The log, the ports in use, the direct control of a Viewsonic wall and the snake's corner
    /// check. The snake server runs while the window is open.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MIBELIASnakeServer _snakeServer = new MIBELIASnakeServer();

        public MainWindow(Program program)
        {
            InitializeComponent();
            textBoxLog.DataContext = program.logger;
            tabPorts.DataContext = new SerialManagerViewModel();
            listAVRPorts.DataContext = program.AVRViewModel;
            listWallPorts.DataContext = program.CommandViewModel;

            DirectWallControlViewModel_Viewsonic wall = new DirectWallControlViewModel_Viewsonic
            {
                MIBELIAConfig = program.Config,
                MibeliaToViewsonic = program.MibeliaToViewsonic
            };
            tabWall.DataContext = wall;
            // The indexer gives each opcode's label, and each generated button passes that same
            // label as its command parameter.
            buttonSend.Content = wall[OpCodes.SEND];
            // Adds one button per opcode whose value is above DIRECT, leaving out SEND because
            // buttonSend already stands for it.
            foreach (OpCodes op in Enum.GetValues(typeof(OpCodes)).Cast<OpCodes>().Where(op => op > OpCodes.DIRECT && op != OpCodes.SEND))
                panelButtons.Children.Add(new Button { Content = wall[op], Command = wall.ClickOnButtonCommand, CommandParameter = wall[op], Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) });
            // Creates six checkboxes, one per index; their binding paths resolve against the
            // DataContext each box inherits from its panel.
            for (int i = 0; i < 6; i++)
            {
                CheckBox projector = new CheckBox { Margin = new Thickness(6, 4, 6, 4) };
                projector.SetBinding(ContentProperty, $"SPi[{i}]");
                projector.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, $"SelectedConnections[{i}]");
                projector.SetBinding(VisibilityProperty, $"SelectionsVisibility[{i}]");
                panelProjectors.Children.Add(projector);
            }

            SnakeViewModel snake = new SnakeViewModel();
            snakeView.DataContext = snake;
            // The server gets the view model before it starts.
            _snakeServer.snakeViewModel = snake;
            // If the server cannot be created, the failure is only logged and the window opens
            // without it.
            if (_snakeServer.CreateServer(program.Config.LocalIP, program.Config.LocalSnakePort))
                _snakeServer.Start();
            else
                program.logger.Error($"The snake server could not start on {program.Config.LocalIP}:{program.Config.LocalSnakePort}.\n");
            Closed += (s, e) => _snakeServer.Stop();
        }
    }
}
