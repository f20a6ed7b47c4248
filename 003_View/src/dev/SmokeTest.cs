/*
 * Drives the game end to end inside Godot and ends the process with a pass or fail exit code.
 * _Ready awaits four check groups in turn: menu, settings, game and kinetic. Each group adds a
 * scene under this node and drives it with synthetic key and mouse events and emitted button
 * signals. It then waits a number of frames, timer seconds or simulation ticks before asserting
 * through Check, which prints each result and counts failures in _failures. KineticChecks starts a
 * dev game and chains belt, plant, furnace, farm, stone and coop checks that all share one World,
 * so later groups build on earlier buildings, inventory and chapter progress. Static finders scan
 * grid positions around the spawn or the player with World.CanPlace and return the first
 * arrangement that fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torteza.Audio;
using Torteza.Game;
using Torteza.Net;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Growth;
using Torteza.Sim.Kinetics;
using Torteza.Sim.Machines;
using Torteza.Sim.Save;
using Torteza.Sim.WorldGen;
using Torteza.UI;
using Torteza.View;
using Godot;

namespace Torteza.Dev
{
    /// <summary>
    /// Teste de fumaça que roda dentro do Godot. Liga o menu, o jogo, o
    /// teclado e a serra; sai com código 0 no sucesso e 1 em qualquer falha.
    /// Com argumentos do usuário ("-- --shots <pasta>") tira screenshots das janelas.
    /// </summary>
    public partial class SmokeTest : Node
    {
        /// <summary>
        /// Incremented once by Check for every false condition; _Ready turns zero into exit code 0
        /// and any other count into 1.
        /// </summary>
        int _failures;

        /// <summary>
        /// Result of FindFarmLayout: the river anchor and facing of the water wheel, the cogwheel
        /// tile and the port direction it faces, and the planter and harvester tiles beside the
        /// cogwheel.
        /// </summary>
        readonly record struct FarmLayout(GridPos Wheel, Direction WheelFacing, GridPos Cog, Direction Dir,
            GridPos Planter, GridPos Harvester);

        /// <summary>
        /// Result of FindBeltLayout: one or two belt tiles, each with the facing it is placed with,
        /// plus the depot tile at the end of the run.
        /// </summary>
        readonly record struct BeltLayout(List<(GridPos Pos, Direction Dir)> Belts, GridPos Depot);

        /// <summary>
        /// Result of FindWheelLayout: Dir is the wheel port direction, used as the facing for both
        /// the shaft and the saw that lie in a straight line out of that port.
        /// </summary>
        readonly record struct WheelLayout(GridPos Wheel, Direction WheelFacing, GridPos Shaft, GridPos Saw, Direction Dir);

        /// <summary>
        /// async void because Godot calls _Ready; every awaited group runs inside the try, so an
        /// exception thrown by any check becomes one counted failure rather than escaping the
        /// method.
        /// </summary>
        public override async void _Ready()
        {
            var savedSettings = FileAccess.FileExists("user://settings.cfg") ? FileAccess.GetFileAsString("user://settings.cfg") : null;
            try
            {
                // The groups run strictly one after another, and each frees its scene before
                // returning. An exception stops all remaining groups.
                await MenuChecks();
                await SettingsChecks();
                await GameChecks();
                await KineticChecks();
            }
            catch (Exception e)
            {
                // The exception text, including its stack trace, goes into the failure line so the
                // failing step can be found from the log.
                Check(false, $"exceção: {e}");
            }
            finally
            {
                // Runs on success and on exception. If no file existed before, the file written by
                // Commit is removed; otherwise the original text is written back.
                if (savedSettings == null) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath("user://settings.cfg"));
                else using (var f = FileAccess.Open("user://settings.cfg", FileAccess.ModeFlags.Write)) f.StoreString(savedSettings);
            }
            GD.Print(_failures == 0 ? "SMOKE: PASS" : $"SMOKE: FAIL ({_failures})");
            // The exit code follows the failure count; the PASS or FAIL line is printed just
            // before so it is the last result in the log.
            GetTree().Quit(_failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Opens the settings window from a fresh main menu, checks its tabs and audio buses,
        /// rebinds the build menu key through the Controls tab, and then restores default bindings
        /// before closing with Esc.
        /// </summary>
        async Task SettingsChecks()
        {
            GD.Print("-- configurações");
            // Bindings start from defaults so the later checks can rely on B being the build menu
            // key and on N landing on open_build.
            GameSettings.ResetControls();
            var menu = GD.Load<PackedScene>(GameSession.MenuScene).Instantiate<MainMenu>();
            AddChild(menu);
            // Two frames let the menu finish _Ready and lay out before its buttons are searched
            // for with FindButton, which only matches visible buttons.
            await Frames(2);

            Press(FindButton(menu, "Configurações"));
            await Frames(2);
            var settings = FindAll<SettingsWindow>(menu).FirstOrDefault();
            Check(settings != null && settings.Visible, "botão Configurações abre a janela");
            var tabs = FindAll<TabContainer>(menu).FirstOrDefault();
            // Only the count of 4 and the titles at indices 2 and 3 are checked; index 3 is later
            // selected as the Controls tab and index 1 before the outline toggle.
            Check(tabs != null && tabs.GetTabCount() == 4 && tabs.GetTabTitle(2) == "Áudio" && tabs.GetTabTitle(3) == "Controles", "abas Vídeo, Gráficos, Áudio e Controles");
            // AudioServer.GetBusIndex returns -1 for an unknown bus name, so each of the four
            // buses must exist in the bus layout.
            Check(GameAudio.Instance != null && new[] { "Music", "Sfx", "Ambience", "Ui" }.All(b => AudioServer.GetBusIndex(b) >= 0), "áudio: GameAudio e barramentos Música, Efeitos, Ambiente e Interface");

            if (tabs != null) tabs.CurrentTab = 3;
            await Frames(2);
            await Shot("0-configuracoes");

            // rebind: clica, aperta outra tecla, pega; reset volta tudo
            var bind = FindAll<Button>(menu).FirstOrDefault(b => b.Name == "Bind_open_build");
            Check(bind != null, "aba Controles lista o menu de construção");
            Press(bind);
            await Frames(1);
            // One frame after the press the button must already show the prompt, which proves it
            // is waiting for the next key.
            Check(bind?.Text == "Aperte uma tecla…", "clicar pede a nova tecla");
            // N is sent as a press and then a release; Key fills both the physical and the logical
            // keycode.
            Key(Godot.Key.N, true);
            Key(Godot.Key.N, false);
            await Frames(2);
            Check(GameSettings.BindingOf("open_build") == Godot.Key.N, "menu de construção passa para N");
            Check(InputMap.ActionHasEvent("open_build", new InputEventKey { PhysicalKeycode = Godot.Key.N }), "a ação do InputMap usa a tecla nova");
            // After open_build holds N, it is rebound to R. The check below passes only if
            // rotate_build then holds N, the key open_build gave up, so a conflicting rebind is
            // expected to trade keys between the two actions.
            GameSettings.Rebind("open_build", Godot.Key.R);
            Check(GameSettings.BindingOf("rotate_build") == Godot.Key.N, "tecla repetida troca de lugar com a outra ação");

            if (tabs != null) tabs.CurrentTab = 1;
            // The current Outline value is kept so the in-memory setting can be restored. The
            // committed file keeps false until _Ready's finally block restores or removes it.
            var outline = GameSettings.Outline;
            GameSettings.Outline = false;
            // Commit is what writes the file, so the existence check right after it depends on
            // this call.
            GameSettings.Commit();
            Check(FileAccess.FileExists("user://settings.cfg"), "configurações salvas em user://settings.cfg");
            GameSettings.Outline = outline;
            // Resetting here also undoes the N and R rebinds above, so the later game groups see
            // default keys.
            GameSettings.ResetControls();
            Check(GameSettings.BindingOf("open_build") == Godot.Key.B, "restaurar padrão volta o B");

            // Esc must close only the settings window; the menu stays and is freed below.
            Key(Godot.Key.Escape, true);
            Key(Godot.Key.Escape, false);
            await Frames(2);
            Check(settings != null && !settings.Visible, "Esc fecha as configurações");
            // QueueFree removes the menu only at the end of the frame, so one frame is awaited
            // before the next group adds its own scene.
            menu.QueueFree();
            await Frames(1);
        }

        /// <summary>
        /// Writes a throwaway save, opens the main menu, and checks the showcase world behind it.
        /// It then finds the save in the load list, deletes it through the confirmation dialog, and
        /// finally checks the new game page fields.
        /// </summary>
        async Task MenuChecks()
        {
            GD.Print("-- menu inicial");
            const string id = "smoke-tmp";
            // The temporary save makes the Load button enabled and gives the list a row to find.
            // It is removed again through the UI below, and the check after the dialog confirms
            // the file is gone.
            SaveStore.Write(id, new SaveData { Name = "Smoke Temp", SeedText = "1", Seed = 1,
                SavedUtc = DateTime.UtcNow.ToString("o") });

            var menu = GD.Load<PackedScene>(GameSession.MenuScene).Instantiate<MainMenu>();
            AddChild(menu);
            await Frames(2);

            // The showcase SimulationHost is searched anywhere below the menu; both following
            // checks read through it, so a missing host fails both.
            var demo = FindAll<SimulationHost>(menu).FirstOrDefault();
            Check(demo != null && GameSession.Instance.IsShowcase, "menu tem o mundo de vitrine ao fundo");
            Check(demo != null && demo.World.Buildings.All.Any(b => b.MachineId == "saw") &&
                  demo.World.Buildings.All.Any(b => b.MachineId == "launch_pad"), "vitrine com plataforma, roda e serra");
            // 1.5 seconds let the showcase world run before the screenshot.
            await Seconds(1.5);
            await Shot("00-menu");

            var load = FindButton(menu, "Carregar jogo");
            Check(load != null && !load.Disabled, "botão Carregar habilitado com saves existentes");
            Press(FindButton(menu, "Carregar jogo"));
            await Frames(2);
            // The row is the grandparent of the label carrying the save name; its Jogar and
            // Excluir buttons are searched only inside that row.
            var row = FindLabel(menu, "Smoke Temp")?.GetParent()?.GetParent();
            Check(row != null, "save aparece na lista");
            Check(row != null && FindButton(row, "Jogar") != null, "linha do save tem botão Jogar");

            // Press ignores null, so a missing row or button simply leaves no dialog, and First()
            // below then throws into _Ready's catch.
            Press(row == null ? null : FindButton(row, "Excluir"));
            await Frames(1);
            // Only direct children of the menu are searched, and First() throws when no
            // ConfirmationDialog is there.
            var dialog = menu.GetChildren(false).OfType<ConfirmationDialog>().First();
            Check(dialog.Visible && dialog.DialogText.Contains("Smoke Temp"), "confirmação de exclusão aparece com o nome");
            // Emitting Confirmed directly acts as if the OK button were clicked, without needing a
            // mouse position.
            dialog.EmitSignal(ConfirmationDialog.SignalName.Confirmed);
            await Frames(2);
            // Deletion is checked against SaveStore itself, and on the next line against the
            // rebuilt list; FindLabel skips labels already queued for deletion.
            Check(SaveStore.List().All(e => e.Id != id), "arquivo do save foi excluído");
            Check(FindLabel(menu, "Smoke Temp") == null, "lista atualizada após excluir");

            Press(FindButton(menu, "Voltar"));
            await Frames(1);
            Press(FindButton(menu, "Novo jogo"));
            await Frames(1);
            // The first visible LineEdit is taken as the world name field; hidden pages' fields
            // are skipped with IsVisibleInTree.
            var nameField = FindAll<LineEdit>(menu).FirstOrDefault(e => e.IsVisibleInTree());
            Check(nameField != null && nameField.Text.StartsWith("Mundo "), "página Novo jogo com nome sugerido");
            Press(FindButton(menu, "Sortear"));
            // os campos visíveis: [0] nome do mundo, [1] seed
            var seedField = FindAll<LineEdit>(menu).Where(e => e.IsVisibleInTree()).Skip(1).FirstOrDefault();
            // The seed must parse as an unsigned 64-bit number; an empty or non-numeric text
            // fails.
            Check(seedField != null && ulong.TryParse(seedField.Text, out _), "Sortear preenche uma seed numérica");

            menu.QueueFree();
            await Frames(1);
        }

        /// <summary>
        /// Loads the game scene and checks the player model and animations, walking, sprinting,
        /// terrain chunks, pause with Esc, saving from the pause menu, and unpausing. It then hands
        /// the same scene to Chapter0UiChecks before freeing it.
        /// </summary>
        async Task GameChecks()
        {
            GD.Print("-- jogo");
            var game = GD.Load<PackedScene>(GameSession.GameScene).Instantiate();
            AddChild(game);
            // Three frames give the scene time to build its world and views before nodes are
            // looked up by unique name.
            await Frames(3);

            var host = game.GetNode<SimulationHost>("%SimulationHost");
            var player = host.World.Player;
            // The start position is kept so the distance walked while W is held can be measured.
            var startX = player.X;
            var startZ = player.Z;

            var dbg = game.FindChild("DebugHud", true, false) as Control;
            // && binds tighter than ||, so this passes when the debug panel exists and is hidden,
            // or whenever ShowDebug is on.
            Check(dbg != null && !dbg.Visible || GameSettings.ShowDebug, "informações de debug escondidas por padrão");

            var playerView = game.GetNode<PlayerView>("%PlayerView");
            Check(playerView.FindChild("Lumberjack", true, false) != null, "jogador é o lenhador do Blender");
            // Finds the first AnimationPlayer anywhere under the player view, including nodes
            // created at runtime, since owned is false.
            var anims = playerView.FindChildren("*", "AnimationPlayer", true, false).OfType<AnimationPlayer>().FirstOrDefault();
            Check(anims != null && new[] { "Idle", "Walk", "Chop", "Build" }.All(a => anims.HasAnimation(a)),
                  "lenhador tem Idle, Walk, Chop e Build");
            Check(playerView.CurrentAnimation == "Idle", "parado: Idle");

            // W stays held for one second of real time before release; both the walk animation and
            // the step sound requests are sampled while it is still down.
            Key(Godot.Key.W, true);
            await Seconds(1.0);
            Check(playerView.CurrentAnimation == "Walk", "andando: Walk (" + playerView.CurrentAnimation + ")");
            // GameAudio.Requests maps a sound key to a request count; all keys starting with step_
            // are summed, so any step variant counts.
            var stepEvents = GameAudio.Instance.Requests
                .Where(kv => kv.Key.StartsWith("step_")).Sum(kv => kv.Value);
            Check(stepEvents > 0, $"andando: passos pedem som ({stepEvents})");
            Key(Godot.Key.W, false);
            await Frames(2);

            // Straight-line distance in tiles on the X/Z plane: for example, moving 0.8 in X and
            // 0.9 in Z gives about 1.20 tiles, enough to pass the 1.0 threshold.
            var movedTiles = Math.Sqrt(Math.Pow(player.X - startX, 2) + Math.Pow(player.Z - startZ, 2));
            Check(movedTiles > 1.0, $"W move o jogador ({movedTiles:0.00} tiles em 1 s)");

            // corrida: Shift gasta estamina e a barra aparece
            Key(Godot.Key.Shift, true);
            // Shift and S are held together for 0.8 seconds; sprinting must be active and stamina
            // below its maximum while both are down.
            Key(Godot.Key.S, true);
            await Seconds(0.8);
            Check(player.IsSprinting && player.Stamina < player.MaxStamina, $"Shift corre e gasta estamina ({player.Stamina:0})");
            var stamBar = game.FindChild("Stamina", true, false) as ProgressBar;
            Check(stamBar != null && stamBar.Visible, "barra de estamina aparece");
            await Shot("9b-correndo");
            Key(Godot.Key.S, false);
            Key(Godot.Key.Shift, false);
            await Frames(2);
            // Two simulation ticks after release let the simulation clear the sprint flag before
            // it is checked.
            await Ticks(host, 2);
            Check(!player.IsSprinting, "soltar Shift para de correr");

            // FindChild accepts the * wildcard, so any node whose name starts with Chunk_ counts.
            Check(game.FindChild("Chunk_*", true, false) != null, "chunks do terreno foram montados");

            Key(Godot.Key.Escape, true);
            Key(Godot.Key.Escape, false);
            await Frames(2);
            Check(host.Paused, "Esc pausa");
            // The tick is sampled while paused and compared 0.3 seconds later; any advance means
            // the simulation still runs.
            var tick = host.World.Tick;
            await Seconds(0.3);
            Check(host.World.Tick == tick, "simulação parada durante a pausa");

            // The save must already exist here; the short wait lets the clock move so the new
            // SavedUtc text differs from this one.
            var before = SaveStore.Read(GameSession.Instance.CurrentSaveId)!.SavedUtc;
            await Seconds(0.05);
            Press(FindButton(game, "Salvar"));
            // The save is read right after the press with no frame in between, so the check
            // expects the Salvar button to write synchronously.
            var after = SaveStore.Read(GameSession.Instance.CurrentSaveId)!;
            // Only the Z coordinate of the first saved player is compared, with a 1e-9 tolerance.
            Check(after.SavedUtc != before && Math.Abs(after.Players[0].Z - player.Z) < 1e-9, "Salvar grava a posição atual");

            Key(Godot.Key.Escape, true);
            Key(Godot.Key.Escape, false);
            await Frames(2);
            Check(!host.Paused, "Esc de novo despausa");

            await Chapter0UiChecks(game, host);

            game.QueueFree();
            await Frames(1);
        }

        /// <summary>
        /// Checks the chapter 0 HUD, asset coverage for every item, and the inventory and build
        /// windows. It then covers hotbar and build mode, places a workbench and crafts through it,
        /// and checks workshop effects and a second bench. Inventory counts are exact, so the order
        /// of the steps matters.
        /// </summary>
        async Task Chapter0UiChecks(Node game, SimulationHost host)
        {
            GD.Print("-- capítulo 0 (HUD)");
            var world = host.World;
            Check(FindAll<Label>(game).Any(l => l.Text.Contains("Capítulo 0: Clareira")),
                  "objetivo mostra o capítulo 0");
            Check(FindAll<Label>(game).Any(l => l.Text.Contains("Construir Plataforma de lançamento: 0/1")),
                  "meta da plataforma em 0/1");
            // Each item id needs an icon and a scene named either item_ plus the id or the id
            // alone; ids missing either are listed in the failure message.
            var missingAssets = world.Data.Items.Keys.Where(id => ModelLibrary.Icon(id) == null
                || (ModelLibrary.Scene($"item_{id}") == null && ModelLibrary.Scene(id) == null)).ToList();
            Check(missingAssets.Count == 0, "todo item e máquina tem modelo e ícone do Blender (faltam: " + string.Join(", ", missingAssets) + ")");

            var interaction = game.GetNode<InteractionController>("%InteractionController");
            var windows = game.GetNode<GameWindows>("%GameWindows");

            // inventário: Tab abre, o jogador fica parado e Esc fecha
            world.Inventory.Add("log", 22);
            await Frames(2);
            Check(!FindAll<Label>(game).Any(l => l.Text == "Inventário" && l.IsVisibleInTree()), "inventário escondido por padrão");
            Key(Godot.Key.Tab, true);
            Key(Godot.Key.Tab, false);
            await Frames(2);
            Check(windows.Open == GameWindows.Kind.Inventory, "Tab abre o inventário");
            Check(FindAll<Button>(game).Any(b => b.TooltipText == "Tronco" && b.IsVisibleInTree()),
                  "inventário mostra os troncos com ícone");
            await Shot("1-inventario");
            Check(host.InputBlocked, "janela aberta trava o jogador");
            Key(Godot.Key.Escape, true);
            Key(Godot.Key.Escape, false);
            await Frames(2);
            // A single Esc must close the open window without also opening the pause menu or
            // leaving input blocked.
            Check(windows.Open == GameWindows.Kind.None && !host.Paused && !host.InputBlocked, "Esc fecha a janela sem abrir a pausa");

            // bancada na hotbar; B abre o menu de construção
            Check(world.Hotbars.ActiveBar[0] == "workbench", "bancada no slot 1 da hotbar");
            Key(Godot.Key.Key1, true);
            Key(Godot.Key.Key1, false);
            await Frames(1);
            Check(interaction.BuildMachineId == "workbench", "tecla 1 constrói a bancada");
            // Build mode is left before B is pressed, so the build menu opens from a neutral
            // state.
            interaction.CancelBuild();

            Key(Godot.Key.B, true);
            Key(Godot.Key.B, false);
            await Frames(2);
            Check(windows.Open == GameWindows.Kind.Build, "B abre o menu de construção");
            // The label format is held count over cost, so 22 logs against a cost of 6 reads
            // "Tronco 22/6".
            Check(FindAll<Label>(game).Any(l => l.Text == "Tronco 22/6" && l.IsVisibleInTree()),
                  "menu B mostra custo da bancada (Tronco 22/6)");
            Check(!FindAll<Label>(game).Any(l => l.Text == "Serra" && l.IsVisibleInTree()),
                  "serra ainda não aparece no menu B (capítulo 1)");
            var buildButtons = FindAll<Button>(game);
            // The tooltip must both start with the machine name and contain the text about manual
            // crafting, which proves hovering explains the machine.
            var workbenchButton = buildButtons.FirstOrDefault(b => b.IsVisibleInTree()
                && b.TooltipText.StartsWith("Bancada", StringComparison.Ordinal)
                && b.TooltipText.Contains("fabricação manual", StringComparison.Ordinal));
            Check(workbenchButton != null, "menu B: passar o mouse explica o que a máquina faz");
            await Shot("2-menu-construcao");
            Press(workbenchButton);
            await Frames(1);
            Check(windows.Open == GameWindows.Kind.None && interaction.BuildMachineId == "workbench",
                  "clicar na bancada do menu B entra no modo construção");
            await Frames(2);

            // modo construção mostra a grade no chão
            Check(interaction.ShowGrid, "grade do chão aparece no modo construção");
            var outline = game.FindChild("Outline", true, false) as Node3D;
            // Outline is switched off and committed while in build mode, the outline node must
            // hide at once, and it is then switched back on and committed again.
            GameSettings.Outline = false;
            GameSettings.Commit();
            Check(outline != null && !outline.Visible, "desligar o contorno nas configurações esconde na hora");
            GameSettings.Outline = true;
            GameSettings.Commit();
            interaction.CancelBuild();
            await Frames(1);
            // The grid may stay visible outside build mode only when the grid setting is Always.
            Check(!interaction.ShowGrid || GameSettings.Grid == GameSettings.GridKind.Always, "grade some fora do modo construção");

            // constrói uma bancada de verdade e abre a janela dela
            var spot = FreeSpotNearPlayer(world, "workbench");
            Check(spot != null, "achou lugar para a bancada");
            if (spot == null) return;
            // Placement goes through a simulation command rather than the UI; effects are checked
            // after 0.15 seconds so the command has been processed.
            world.Submit(new PlaceCommand("workbench", spot.Value, Direction.South), 1);
            await Seconds(0.15);
            Check(world.Inventory.Count("log") == 16, $"bancada gasta 6 troncos (sobrou {world.Inventory.Count("log")})");
            var playerView = game.GetNode<PlayerView>("%PlayerView");
            Check(playerView.CurrentAnimation == "Build", "construir toca Build (" + playerView.CurrentAnimation + ")");
            Check(GameAudio.Instance.Requests.GetValueOrDefault("build_place") > 0, "construir pede o som build_place");
            // The bench must exist at the chosen tile, hence the ! after At.
            var bench = world.Buildings.At(spot.Value)!;
            windows.Show(GameWindows.Kind.Workbench, bench.Id);
            await Frames(2);

            // The plank recipe button is matched by its text prefix and must be visible, so
            // recipes from hidden windows are ignored.
            var button = FindAll<Button>(game).FirstOrDefault(b =>
                b.Text.StartsWith("Tábua ×2") && b.IsVisibleInTree());
            Check(button != null && !button.Disabled, "bancada: receita de tábuas habilitada");

            // At speed 40 the twelve queued crafts finish within the 1.6 seconds waited; each
            // recipe yields 2 planks, so 12 × 2 = 24 planks are expected.
            host.Speed = 40;
            for (var i = 0; i < 12; i++) Press(button); // 12 ciclos na fila
            await Seconds(0.1);
            Check(FindAll<Label>(game).Any(l => l.Text.StartsWith("Fabricando") && l.IsVisibleInTree()),
                  "fila de fabricação aparece na bancada");
            await Shot("3-bancada");
            await Seconds(1.5);
            host.Speed = 1;
            Check(world.Inventory.Count("plank") == 24, $"12 receitas viram 24 tábuas (tem {world.Inventory.Count("plank")})");
            windows.Close();

            // Four hand crafting commands keep the workbench busy so its chimney particles are
            // emitting when checked 0.3 seconds later.
            for (var i = 0; i < 4; i++) world.Submit(new CraftCommand("hand_planks"), 1);
            await Seconds(0.3);
            var madeBench = game.FindChild($"Building_{bench.Id}", true, false);
            // If the bench node is missing, an empty list is used, so Count > 0 fails instead of
            // throwing.
            var particles = (madeBench != null ? madeBench.FindChildren("Particles", "GPUParticles3D", true, false)
                .OfType<GpuParticles3D>().ToList() : null) ?? new List<GpuParticles3D>();
            Check(particles.Count > 0 && particles.All(p => p.Emitting), "oficina fabricando solta fumaça pela chaminé");
            Check(madeBench?.FindChild("LampLight", true, false) is OmniLight3D, "oficina tem lampião");
            // Five wheel-up events are sent before the screenshot and undone by five wheel-down
            // events after it.
            for (var i = 0; i < 5; i++)
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
            await Seconds(1.6);
            await Shot("3b-oficina");
            for (var i = 0; i < 5; i++)
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });

            // Half a second at speed 40 lets the remaining hand crafts finish before the bench
            // window is opened again.
            host.Speed = 40;
            await Seconds(0.5);
            host.Speed = 1;
            windows.Show(GameWindows.Kind.Workbench, bench.Id);
            await Frames(2);
            // fixa as tábuas no slot 4 da hotbar
            world.Hotbars.Assign(3, "plank");
            await Frames(2);
            windows.Close();
            await Frames(2);
            Check(FindAll<Button>(game).Any(b => b.TooltipText == "Tábua" && b.IsVisibleInTree()), "item fixado aparece na hotbar");
            interaction.BeginBuild("launch_pad");
            await Shot("4-hotbar-e-construcao");
            interaction.CancelBuild();

            // outra bancada ao lado do jogador
            world.Inventory.Add("log", 6);
            var tile = world.Player.Tile;
            GridPos? other = null;
            // Scans a 7 × 7 square around the player row by row, skipping the player's own tile;
            // both loop conditions stop at the first free tile.
            for (var dz = -3; dz <= 3 && other == null; dz++)
                for (var dx = -3; dx <= 3 && other == null; dx++)
                {
                    var p = new GridPos(tile.X + dx, tile.Z + dz);
                    if (p != tile && world.CanPlace("workbench", p, Direction.South) == ActionError.None) other = p;
                }
            Check(other != null, "achou lugar livre para outra bancada");
            if (other != null)
            {
                world.Submit(new PlaceCommand("workbench", other.Value, Direction.South), 1);
                await Seconds(0.3);
                var built = world.Buildings.At(other.Value);
                Check(built != null, "bancada construída");
                Check(built != null && game.FindChild($"Building_{built.Id}", true, false) != null,
                      "bancada desenhada na cena (nó com o nome certo)");
                // The toast is matched by exact text, with no visibility requirement.
                Check(FindAll<Label>(game).Any(l => l.Text == "Construído: Bancada"), "aviso de construção aparece");
            }
            interaction.BeginBuild("launch_pad");
            await Seconds(1.0);
            interaction.CancelBuild();
        }

        /// <summary>
        /// Starts a dev game, places the launch pad to finish chapter 0, and builds a water wheel,
        /// shaft and saw. It then drives the saw's window before running the belt, plant, furnace,
        /// farm, stone and coop groups on the same world, followed by tree cutting, day cycle and
        /// overview screenshots. The dev save is deleted at the end.
        /// </summary>
        async Task KineticChecks()
        {
            GD.Print("-- rede cinética e serra");
            // A fixed seed text makes spawn terrain repeatable, so the layout finders below find
            // the same spots on each run; the save id is deleted at the end.
            GameSession.Instance.PrepareDevGame("Smoke (cinética)", "19", "dev-smoke");
            var game = GD.Load<PackedScene>(GameSession.GameScene).Instantiate();
            AddChild(game);
            await Frames(3);

            var host = game.GetNode<SimulationHost>("%SimulationHost");
            var interaction = game.GetNode<InteractionController>("%InteractionController");
            var world = host.World;
            // The stock added up front covers the launch pad and first machines so placement is
            // not refused for cost.
            world.Inventory.Add("log", 30);
            world.Inventory.Add("plank", 40);
            world.Inventory.Add("stone", 20);
            await Frames(1);

            // plataforma de lançamento conclui o capítulo 0
            var padSpot = FindPadSpot(world);
            Check(padSpot != null, "achou lugar 3×3 para a plataforma de lançamento");
            if (padSpot != null) world.Submit(new PlaceCommand("launch_pad", padSpot.Value, Direction.South), 1);
            await Seconds(0.3);
            // Placing the pad alone must move progression to chapter 1.
            Check(world.Progression.CurrentChapterId == 1, "plataforma de lançamento conclui o capítulo 0");
            Check(FindAll<Label>(game).Any(l => l.Text.StartsWith("Capítulo 0 concluído")), "aviso de capítulo concluído");

            // roda d'água → eixo → serra
            world.Inventory.Add("plank", 60);
            world.Inventory.Add("log", 10);
            await Frames(1);
            var found = FindWheelLayout(world);
            Check(found != null, "achou lugar para roda d'água + eixo + serra perto do spawn");
            // On an early return the game scene is freed, so no scene is left running when _Ready
            // ends.
            if (found == null) { game.QueueFree(); return; }
            var layout = found.Value;
            // The wheel is placed and given 0.3 seconds before the shaft and saw, which are then
            // submitted together.
            world.Submit(new PlaceCommand("water_wheel", layout.Wheel, layout.WheelFacing), 1);
            await Seconds(0.3);
            world.Submit(new PlaceCommand("shaft", layout.Shaft, layout.Dir), 1);
            world.Submit(new PlaceCommand("saw", layout.Saw, layout.Dir), 1);
            await Seconds(0.5);
            var saw = world.Buildings.At(layout.Saw);
            var shaft = world.Buildings.At(layout.Shaft);
            Check(saw != null && shaft != null, "eixo e serra construídos");
            if (saw == null || shaft == null) { game.QueueFree(); return; }
            var net = world.Kinetics.NetworkOf(saw.Id);
            // The exact network text is compared, so a change in wheel output or saw demand
            // changes the expected string.
            Check(Texts.Network(net) == "rede 64/256 · 16 RPM", "rede liga roda → eixo → serra (" + Texts.Network(net) + ")");
            var shaftGo = game.FindChild($"Building_{shaft.Id}", true, false);
            // The wildcard lookup finds the rotating part; a basis that is not identity after
            // orthonormalizing means it has turned away from rest.
            var spin = shaftGo?.FindChild("Spin*", true, false) as Node3D;
            Check(shaftGo?.FindChild("Spin", true, false) != null, "eixo usa o modelo do Blender (nó Spin)");
            Check(spin != null && !spin.Basis.Orthonormalized().IsEqualApprox(Basis.Identity), "eixo gira na tela");

            interaction.BeginBuild("saw");
            await Frames(2);
            Check(game.FindChild("GhostModel", true, false) is Node3D, "sombra de construção usa o modelo translúcido");
            interaction.CancelBuild();

            // modal da serra: escolhe a receita e põe os troncos
            var windows = game.GetNode<GameWindows>("%GameWindows");
            windows.Show(GameWindows.Kind.Machine, saw.Id);
            await Frames(2);
            Check(FindAll<Label>(game).Any(x => x.Text.StartsWith("Escolha o que produzir")), "modal da serra pede uma receita");
            // Picking the recipe is done by clicking its button in the saw window; the selection
            // is checked in machine state after 0.15 seconds.
            Press(FindAll<Button>(game).FirstOrDefault(b => b.Text.StartsWith("Tronco descascado") && b.IsVisibleInTree()));
            await Seconds(0.15);
            Check(world.Machines.StateOf(saw.Id).SelectedRecipeId == "saw_strip_log", "escolher a receita no modal");
            // All logs are removed and exactly 3 added, so clicking the log slot once moving
            // everything into the saw leaves 0 in the inventory.
            world.Inventory.TryRemove("log", world.Inventory.Count("log"));
            world.Inventory.Add("log", 3);
            await Frames(2);
            Press(FindAll<Button>(game).FirstOrDefault(b => b.TooltipText == "Tronco" && b.IsVisibleInTree()));
            await Seconds(0.15);
            Check(world.Inventory.Count("log") == 0, "clicar no tronco do inventário coloca na serra");
            Check(FindAll<Label>(game).Any(x => x.Text.StartsWith("Trabalhando")), "serra trabalhando");
            await Shot("5-modal-serra");
            // One second at speed 20 must turn the 3 logs into 3 stripped logs in the saw's
            // output.
            host.Speed = 20;
            await Seconds(1.0);
            host.Speed = 1;
            var sawState = world.Machines.StateOf(saw.Id);
            Check(sawState.Output.GetValueOrDefault("stripped_log") == 3,
                  $"3 troncos viram 3 descascados (tem {sawState.Output.GetValueOrDefault("stripped_log")})");
            await Frames(2);
            Press(FindButton(game, "Retirar produtos"));
            await Seconds(0.15);
            // Taking products must move both outputs: 3 stripped logs and 3 bark.
            Check(world.Inventory.Count("stripped_log") == 3 && world.Inventory.Count("bark") == 3,
                  "Retirar produtos leva tudo para o inventário");
            Key(Godot.Key.Escape, true);
            Key(Godot.Key.Escape, false);
            await Frames(2);
            Check(windows.Open == GameWindows.Kind.None && interaction.SelectedBuildingId == null && !host.Paused,
                  "Esc fecha o modal sem abrir a pausa");

            // Twenty logs go into the saw by command so it keeps producing while BeltChecks waits
            // for items to reach the depot.
            world.Inventory.Add("log", 20);
            world.Submit(new InsertCommand(saw.Origin, "log", 20), 1);
            for (var i = 0; i < 7; i++)
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
            await Seconds(1.5);
            await Shot("6-serra-na-roda");

            // Order matters: BeltChecks needs the saw's output, its launch moves progression to
            // chapter 2, and StoneChecks later expects the chapter 2 unlocks.
            await BeltChecks(game, host, world, saw, layout.Dir);
            await PlantChecks(game, host, world, interaction);
            await FurnaceChecks(game, host, world);
            await FarmChecks(game, host, world);
            await StoneChecks(game, host, world);

            // cortar uma árvore perto do jogador
            var pv = game.GetNode<PlayerView>("%PlayerView");
            var tile = world.Player.Tile;
            GridPos? tree = null;
            // Scans a 9 × 9 square around the player for the first tile that can be harvested; no
            // hit skips the cutting checks silently.
            for (var dz = -4; dz <= 4 && tree == null; dz++)
                for (var dx = -4; dx <= 4 && tree == null; dx++)
                {
                    var p = new GridPos(tile.X + dx, tile.Z + dz);
                    if (world.CanHarvest(p, out _) == ActionError.None) tree = p;
                }
            if (tree != null)
            {
                world.Submit(new HarvestCommand(tree), 1);
                await Seconds(0.6);
                Check(pv.CurrentAnimation == "Chop", "cortando: Chop (" + pv.CurrentAnimation + ")");
                await Shot("7-cortando");
                await Seconds(1.2);
                // The popup node is looked up by name directly under the player view; a missing
                // node fails the check.
                var popups = pv.GetNodeOrNull<PickupPopups>("PickupPopups");
                Check(popups != null && popups.Count > 0, $"coleta mostra o aviso em cima do jogador ({popups?.Count})");
                await Shot("7b-coletou");
            }

            // One plank pays for the shaft placed only for the building screenshot.
            world.Inventory.Add("plank", 1);
            var shaftSpot = FreeSpotNearPlayer(world, "shaft");
            if (shaftSpot != null)
            {
                world.Submit(new PlaceCommand("shaft", shaftSpot.Value, Direction.North), 1);
                await Seconds(0.25);
                await Shot("8-construindo");
            }

            // A is held 0.45 seconds so the screenshot shows the player mid-walk.
            Key(Godot.Key.A, true);
            await Seconds(0.45);
            await Shot("9-andando");
            Key(Godot.Key.A, false);

            await CoopChecks(game, host, world);

            // ciclo do dia
            var day = game.GetNode<DayCycle>("%DayCycle");
            // Three frames after setting 0.735 the time of day must still lie between 0.7 and
            // 0.77, so the cycle keeps the value it was set to.
            day.SetTime(0.735f);
            await Frames(3);
            var phaseNow = day.TimeOfDay;
            Check(phaseNow > 0.7f && phaseNow < 0.77f, $"ciclo do dia vai para o entardecer ({day.TimeOfDay:0.000})");
            await Shot("12-entardecer");
            day.SetTime(0.95f);
            await Frames(3);
            await Shot("13-noite");
            // The time is put back to 0.45 before the final overview screenshot.
            day.SetTime(0.45f);

            // visão geral do mapa
            for (var i = 0; i < 6; i++)
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });
            await Seconds(1.2);
            await Shot("14-visao-geral");

            game.QueueFree();
            await Frames(1);
            SaveStore.Delete("dev-smoke");
        }

        /// <summary>
        /// Opens the running world to a network peer and connects an in-process lockstep client as
        /// a friend. The friend is walked to the host, and the host's view, toast, player record
        /// and state hash are checked. The test then confirms the pause menu no longer pauses,
        /// disconnects the friend, and closes hosting.
        /// </summary>
        async Task CoopChecks(Node game, SimulationHost host, World world)
        {
            GD.Print("-- coop (anfitrião + amigo)");
            var session = GameSession.Instance;
            // The returned value is an error text, or null on success; it is appended to the
            // message so a failure shows why.
            var err = session.OpenToFriends(world, 24699, false);
            Check(err == null && host.IsHosting, "abre o mundo para amigos " + err);
            var server = session.Server;
            if (server == null) return;

            // The client is built from the session's own data and data hash, so both sides run the
            // same definitions.
            var friend = new LockstepClient(session.Data, session.DataHash, "smoke-friend-profile", "Bia");

            // o amigo processa a rede a cada quadro
            async Task Pump(int frames)
            {
                for (var i = 0; i < frames; i++)
                {
                    friend.Poll();
                    while (friend.StepOne()) { }
                    await Frames(1);
                }
            }

            friend.Connect($"127.0.0.1:{server.Port}");
            // Waits up to 300 frames for the client to reach Playing; the friend must receive an
            // id different from the host's.
            for (var i = 0; i < 300 && friend.State != LockstepClient.ClientState.Playing; i++) await Pump(1);
            Check(friend.State == LockstepClient.ClientState.Playing && friend.PlayerId != host.LocalPlayerId,
                  $"amigo entra e recebe o mundo (jogador {friend.PlayerId})");
            var remote = friend.World!;
            if (remote == null) { friend.Dispose(); session.LeaveNetwork(); return; }

            // o amigo anda até perto do anfitrião
            MoveCommand? last = null;
            // Steers the friend toward a point offset by 1.2 and 0.6 tiles from the host for up to
            // 240 frames. Each input component is the normalized direction rounded to eighths, and
            // sprint is set beyond 6 tiles. For a gap of dx 3, dz 4, len is 5, giving 0.6 → 5/8
            // and 0.8 → 6/8 with no sprint.
            for (var i = 0; i < 240; i++)
            {
                var p = remote.PlayerById(friend.PlayerId)!.Body;
                var dx = world.Player.X + 1.2 - p.X;
                var dz = world.Player.Z + 0.6 - p.Z;
                var len = Math.Sqrt(dx * dx + dz * dz);
                var c = len < 0.4 ? new MoveCommand(0, 0, false) : new MoveCommand(Math.Round(dx / len * 8) / 8, Math.Round(dz / len * 8) / 8, len > 6);
                // A command is sent only when it differs from the last one, so the same input is
                // not repeated every frame.
                if (c != last) friend.Send(c);
                last = c;
                if (len < 0.4) break;
                await Pump(1);
            }
            // Twenty extra frames let the host's view of the friend catch up before checking.
            await Pump(20);

            var others = game.GetNode<OtherPlayersView>("%OtherPlayersView");
            // Exactly one other player must be shown, and the first NameTag label found must carry
            // the friend's name.
            Check(others.Count == 1 && game.FindChild("NameTag", true, false) is Label3D d && d.Text == "Bia",
                  "anfitrião vê o amigo com o nome");
            Check(FindAll<Label>(game).Any(l => l.Text.Contains("Bia entrou")), "aviso de que o amigo entrou");
            var f = world.PlayerById(friend.PlayerId);
            Check(f != null && f.Online && Math.Abs(f.Body.X - world.Player.X) < 3,
                  "amigo andou até o anfitrião (movimento pela rede)");
            // The friend is pumped until its tick reaches the host's; then equal state hashes
            // prove both lockstep worlds are identical at the same tick.
            for (var i = 0; i < 120 && remote.Tick < world.Tick; i++) await Pump(1);
            Check(remote.Tick == world.Tick && StateHash.Of(remote) == StateHash.Of(world),
                  $"amigo e anfitrião com o mesmo mundo (tick {remote.Tick}/{world.Tick})");
            await Shot("17-coop");

            // no coop o menu não pausa o mundo de ninguém
            Key(Godot.Key.Escape, true); Key(Godot.Key.Escape, false);
            await Pump(2);
            var tick = world.Tick;
            await Pump(15);
            Check(world.Tick > tick, "no coop o menu não pausa o mundo");
            var info = game.FindChild("CoopInfo", true, false) as Label;
            Check(info != null && info.Text.Contains("Bia"), "menu mostra o amigo conectado");
            Check(FindButton(game, "Abrir para amigos") == null, "botão de abrir some depois de aberto");
            await Shot("17b-coop-menu");
            Key(Godot.Key.Escape, true); Key(Godot.Key.Escape, false);
            await Pump(2);

            // amigo sai: some da tela e fica guardado como os outros jogadores
            friend.Disconnect();
            friend.Dispose();
            for (var i = 0; i < 300 && others.Count > 0; i++) await Frames(1);
            // Player id 2 is checked rather than friend.PlayerId; the record must remain in the
            // world and be marked offline.
            var gone = world.PlayerById(2);
            Check(others.Count == 0 && gone != null && !gone.Online,
                "amigo saiu: some da tela e fica guardado no mundo");
            session.LeaveNetwork();
            Check(!host.IsHosting, "fecha o mundo para amigos");
        }

        /// <summary>
        /// Lays belts from the saw to a depot and checks that items travel and arrive. It also
        /// checks that depot stock counts in the build menu and that the menu fits on screen. It
        /// then delivers planks and all chapter goals to the launch pad and launches, which moves
        /// progression to chapter 2.
        /// </summary>
        async Task BeltChecks(Node game, SimulationHost host, World world, Building saw, Direction dir)
        {
            GD.Print("-- esteiras e depósito");
            world.Inventory.Add("plank", 30);
            world.Inventory.Add("seaweed_rubber", 6);
            world.Inventory.Add("log", 8);
            await Frames(1);

            // The search starts from the saw's origin tile and prefers the saw's facing direction.
            var layout = FindBeltLayout(world, saw.Origin, dir);
            Check(layout != null, "achou lugar para esteiras + depósito na saída da serra");
            if (layout == null) return;
            foreach (var (pos, beltDir) in layout.Value.Belts)
                world.Submit(new PlaceCommand("belt", pos, beltDir), 1);
            world.Submit(new PlaceCommand("depot", layout.Value.Depot, Direction.South), 1);
            await Seconds(0.2);
            var depot = world.Buildings.At(layout.Value.Depot);
            Check(depot != null && layout.Value.Belts.All(b => world.Buildings.At(b.Pos) != null), "esteiras e depósito construídos");
            if (depot == null) return;
            // With a single belt the Count < 2 branch makes this pass without looking for drawn
            // belts.
            Check(layout.Value.Belts.Count < 2 || game.FindChild("Building_*", true, false) != null,
                  "esteiras desenhadas");

            // as esteiras levam os derivados para o depósito; o depósito guarda tudo
            host.Speed = 2;
            var moving = false;
            for (var i = 0; i < 120 && !moving; i++)
            {
                await Frames(1);
                moving = world.Belts.ItemCount > 0
                         && game.FindChildren("BeltItems_*", "", true, false).OfType<MultiMeshInstance3D>()
                             .Any(m => m.Multimesh.VisibleInstanceCount > 0);
            }
            Check(moving, "itens aparecem andando na esteira");
            host.Speed = 1;
            await Seconds(0.6);
            GD.Print($"  (itens nas esteiras: {world.Belts.ItemCount})");
            await Shot("10-esteira-e-deposito");

            // 1.5 seconds at speed 20 give the saw time to send both stripped logs and bark into
            // the depot.
            host.Speed = 20;
            await Seconds(1.5);
            host.Speed = 1;
            var got = world.Machines.StateOf(depot.Id).Output;
            Check(got.GetValueOrDefault("stripped_log") > 0 && got.GetValueOrDefault("bark") > 0,
                  "serra manda descascados e cascas pela esteira até o depósito (" +
                  Texts.ItemList(world.Data, got) + ")");

            // tábuas guardadas no depósito perto do jogador contam no menu B
            var windows = game.GetNode<GameWindows>("%GameWindows");
            // Plank count and position are saved so they can be restored after the depot test. The
            // player stands on the depot centre and holds exactly 40 planks, all inserted into the
            // depot, so the build menu must report 40 available from the depot alone.
            var myPlanks = world.Inventory.Count("plank");
            var backX = world.Player.X;
            var backZ = world.Player.Z;
            world.Player.Teleport(depot.Origin.X + 0.5, depot.Origin.Z + 0.5);
            world.Inventory.TryRemove("plank", myPlanks);
            world.Inventory.Add("plank", 40);
            world.Submit(new InsertCommand(depot.Origin, "plank", 40), 1);
            await Ticks(host, 2);

            windows.Show(GameWindows.Kind.Build, null);
            await Frames(3);
            Check(world.AvailableToBuild("plank") == 40 && FindAll<Label>(game)
                      .Any(l => l.Text.StartsWith("Tábua 40/", StringComparison.Ordinal) && l.IsVisibleInTree()),
                  "menu B conta as tábuas do depósito por perto");
            var depotSlot = FindAll<Button>(game).FirstOrDefault(b => b.IsVisibleInTree()
                && b.TooltipText.StartsWith("Depósito", StringComparison.Ordinal));
            // The scroll container is assumed to be three parents above a build slot button.
            var buildScroll = depotSlot?.GetParent()?.GetParent()?.GetParent() as ScrollContainer;
            var screenH = GetViewport().GetVisibleRect().Size.Y;
            // Every visible window panel must lie within the viewport height, with a one pixel
            // tolerance at the top and bottom.
            Check(buildScroll != null
                  && FindAll<PanelContainer>(game).Where(p => p.IsVisibleInTree()
                         && p.ThemeTypeVariation == "WindowPanel")
                      .All(p => p.GetGlobalRect().End.Y <= screenH + 1f
                         && p.GetGlobalRect().Position.Y >= -1f),
                  "menu B cabe na tela (a lista rola)");
            if (depotSlot != null)
            {
                await Frames(2);
                // The list is scrolled to its end so the depot slot is on screen before the mouse
                // is moved onto it.
                if (buildScroll != null) buildScroll.ScrollVertical = (int)buildScroll.GetVScrollBar().MaxValue;
                await Frames(3);
                var rect = depotSlot.GetGlobalRect();
                var hoverPoint = rect.GetCenter();
                GetViewport().WarpMouse(hoverPoint);
                // The viewport point is turned into screen coordinates; two motion events a pixel
                // apart, with pauses, trigger the hover tooltip before the screenshot.
                var screenPoint = GetViewport().GetScreenTransform() * hoverPoint;
                Input.ParseInputEvent(new InputEventMouseMotion { Position = screenPoint, GlobalPosition = screenPoint });
                await Seconds(0.2);
                Input.ParseInputEvent(new InputEventMouseMotion { Position = screenPoint + Vector2.One, GlobalPosition = screenPoint + Vector2.One });
                await Seconds(1.0);
            }
            await Shot("21-menu-b-deposito-e-dica");
            windows.Close();

            // Taking everything from the depot, then resetting planks to the saved count and
            // teleporting back, returns the player to the state before the depot test.
            world.Submit(new TakeCommand(depot.Origin, false), 1);
            await Ticks(host, 2);
            world.Inventory.TryRemove("plank", world.Inventory.Count("plank"));
            world.Inventory.Add("plank", myPlanks);
            world.Player.Teleport(backX, backZ);

            // janela da plataforma: entrega feita com clique
            await Frames(2);
            // First() throws if no launch pad exists, which _Ready counts as a failure.
            var pad = world.Buildings.All.First(b => b.MachineId == "launch_pad");
            windows.Show(GameWindows.Kind.LaunchPad, pad.Id);
            await Frames(2);
            Check(FindAll<Label>(game).Any(l => l.Text.StartsWith("PEÇAS PARA O FOGUETE") && l.IsVisibleInTree()),
                  "janela da plataforma abre");
            var planks = world.Inventory.Count("plank");
            // Only the plank button inside a GridContainer, the inventory grid of the pad window,
            // is clicked; all held planks must be delivered.
            Press(FindAll<Button>(game).FirstOrDefault(b => b.TooltipText == "Tábua"
                && b.IsVisibleInTree() && b.GetParent() is GridContainer));
            await Seconds(0.15);
            Check(world.Progression.Delivered.GetValueOrDefault("plank") == planks
                  && world.Inventory.Count("plank") == 0,
                  $"clicar nas tábuas entrega {planks} na plataforma");
            await Frames(2);
            // The HUD goal text must end with the delivered count over the 300 required.
            Check(FindAll<Label>(game).Any(l => l.Text.EndsWith($"Entregar Tábua: {planks}/300")),
                  "HUD mostra o progresso da entrega");
            var launch = FindButton(game, "Lançar (faltam peças)");
            Check(launch != null && launch.Disabled, "Lançar desabilitado enquanto faltam peças");
            await Shot("11-plataforma");

            // entregue tudo → o jogador lança e o capítulo termina
            foreach (var goal in world.Progression.CurrentChapter.Goals)
            {
                world.Inventory.Add(goal.Item, goal.Count);
                world.Submit(new InsertCommand(pad.Origin, goal.Item, int.MaxValue), 1);
            }
            await Seconds(0.15);
            await Frames(2);
            // With all goals met the chapter must still be 1, waiting for the player to press
            // Lançar.
            Check(world.Progression.CurrentChapterId == 1 && world.Progression.ReadyToLaunch(world),
                  "tudo entregue: espera o jogador lançar");
            Check(FindAll<Label>(game).Any(l => l.Text.StartsWith("★ Tudo entregue")), "HUD avisa que dá para lançar");
            Press(FindButton(game, "Lançar!"));
            await Frames(1);
            await Ticks(host, 2);
            Check(world.Progression.CurrentChapterId == 2, "Lançar conclui o capítulo 1");
            windows.Close();
            await Frames(3);
            var padGo = game.FindChild($"Building_{pad.Id}", true, false);
            var rocketStage1 = padGo?.FindChild("Stage1", true, false) as Node3D;
            // After launch the first rocket stage must be visible on the pad and the second stage
            // hidden.
            Check(rocketStage1 != null && rocketStage1.Visible
                  && padGo!.FindChild("Stage2", true, false) is Node3D st2 && !st2.Visible,
                  "primeira etapa do foguete aparece na plataforma");
            await Shot("11b-foguete");
        }

        /// <summary>
        /// Selects saplings from the hotbar, plants several around the player, fertilizes them with
        /// different amounts, and checks the growth stages and which plants can be cut.
        /// </summary>
        async Task PlantChecks(Node game, SimulationHost host, World world, InteractionController interaction)
        {
            GD.Print("-- fazenda de árvores");
            world.Inventory.Add("sapling", 12);
            world.Inventory.Add("compost", 20);
            // Hotbar index 4 is the fifth slot, the one activated with key 5.
            world.Hotbars.Assign(4, "sapling");
            await Frames(1);
            interaction.ActivateHotbarSlot(4);
            await Frames(2);
            Check(interaction.SelectedItemId == "sapling", "tecla 5 seleciona a muda da hotbar");
            Check(FindAll<Label>(game).Any(x => x.Text.Contains("para plantar")), "dica de plantio aparece");

            var spots = new List<GridPos>();
            var start = world.Player.Tile;
            // Collects up to 9 plantable tiles in the 7 × 7 square around the player, skipping the
            // player's tile; at least 6 are required.
            for (var dz = -3; dz <= 3; dz++)
                for (var dx = -3; dx <= 3; dx++)
                {
                    var p = new GridPos(start.X + dx, start.Z + dz);
                    if (spots.Count < 9 && p != start && world.CanPlant(p, "sapling") == ActionError.None) spots.Add(p);
                }
            Check(spots.Count >= 6, $"achou grama livre para plantar ({spots.Count})");
            foreach (var p in spots)
                world.Submit(new PlantCommand(p, "sapling"), 1);
            await Seconds(0.15);
            Check(spots.All(t => world.Map.GetTile(t).Feature == Feature.Plant), "mudas plantadas");

            // adubo em quantidades diferentes: 0, 2 e 4 por muda
            for (var i = 0; i < spots.Count; i++)
                for (var j = 0; j < i % 3 * 2; j++)
                    world.Submit(new FertilizeCommand(spots[i], "compost"), 1);
            await Seconds(0.4);
            Check(spots.Any(t => world.PlantStage(t) == GrowthStage.Mature)
                  && spots.Any(t => world.PlantStage(t) == GrowthStage.Young)
                  && spots.Any(t => world.PlantStage(t) == GrowthStage.Sapling),
                  "adubo faz crescer (muda, jovem e adulta)");
            Check(game.FindChildren("Plants_*", "", true, false).OfType<MultiMeshInstance3D>()
                      .Any(m => m.Multimesh.InstanceCount > 0), "plantas desenhadas");
            // First() throws if no mature plant exists; the stage check above has already failed
            // in that case.
            var grown = spots.First(t => world.PlantStage(t) == GrowthStage.Mature);
            Check(world.CanHarvest(grown, out _) == ActionError.None, "árvore plantada adulta pode ser cortada");
            var growing = spots.First(t => world.PlantStage(t) != GrowthStage.Mature);
            Check(world.CanHarvest(growing, out _) == ActionError.NotGrown, "planta crescendo não pode ser cortada");
            await Shot("15-fazenda");
            interaction.ActivateHotbarSlot(4);
            await Frames(1);
        }

        /// <summary>
        /// Checks that coal and seaweed exist near the start, then builds a furnace. It sets the
        /// seaweed recipe and confirms the furnace waits without fuel, lights it with coal through
        /// its window, and checks the rubber output and chimney smoke.
        /// </summary>
        async Task FurnaceChecks(Node game, SimulationHost host, World world)
        {
            GD.Print("-- fornalha, alga e carvão");
            Check(world.Progression.IsUnlocked("furnace") && world.Progression.IsUnlocked("gather_seaweed"),
                  "fornalha e alga liberadas");

            var center = world.Player.Tile;
            var hadCoal = false;
            var hadSeaweed = false;
            // Scans a 25 × 25 square around the player tile for at least one coal vein and one
            // seaweed tile.
            for (var z = -12; z <= 12; z++)
                for (var x = -12; x <= 12; x++)
                {
                    var f = world.Map.GetTile(new GridPos(center.X + x, center.Z + z)).Feature;
                    hadCoal |= f == Feature.CoalVein;
                    hadSeaweed |= f == Feature.Seaweed;
                }
            Check(hadCoal && hadSeaweed, "carvão e alga perto do começo");
            Check(game.FindChild("Coal", true, false) is MultiMeshInstance3D || game.FindChild("Seaweed", true, false) is MultiMeshInstance3D,
                  "carvão/alga desenhados no mapa");

            // fornalha queimando carvão e fazendo borracha de alga
            world.Inventory.Add("stone", 12);
            world.Inventory.Add("log", 4);
            var spot = FreeSpotNearPlayer(world, "furnace");
            Check(spot != null, "achou lugar para a fornalha");
            if (spot == null) return;
            world.Submit(new PlaceCommand("furnace", spot.Value, Direction.South), 1);
            await Frames(1);
            await Ticks(host, 2);
            var furnace = world.Buildings.At(spot.Value);
            Check(furnace != null, "fornalha construída");
            if (furnace == null) return;
            // Recipe and seaweed are given before any fuel, so after three ticks the status must
            // be NoFuel.
            world.Submit(new SetRecipeCommand(spot.Value, "cook_seaweed"), 1);
            world.Inventory.Add("seaweed", 6);
            world.Submit(new InsertCommand(spot.Value, "seaweed", int.MaxValue), 1);
            await Frames(1);
            await Ticks(host, 3);
            Check(world.Machines.Status(furnace) == MachineStatus.NoFuel, "sem combustível a fornalha espera");
            var windows = game.GetNode<GameWindows>("%GameWindows");
            windows.Show(GameWindows.Kind.Machine, furnace.Id);
            await Frames(2);
            Check(FindAll<Label>(game).Any(l => l.Text.StartsWith("Sem combustível")), "janela avisa que falta combustível");

            world.Inventory.Add("coal", 2);
            await Frames(2);
            // Clicking coal in the window's inventory grid moves it into the furnace; three ticks
            // later it must be Working with a burn bar above zero.
            Press(FindAll<Button>(game).FirstOrDefault(b => b.TooltipText == "Carvão" && b.IsVisibleInTree() && b.GetParent() is GridContainer));
            await Frames(1);
            await Ticks(host, 3);
            await Frames(2);
            Check(world.Machines.Status(furnace) == MachineStatus.Working, "carvão acende a fornalha");
            var burn = game.FindChild("Burn", true, false) as ProgressBar;
            Check(burn != null && burn.Value > 0, "barra da chama aparece");
            await Shot("16-fornalha-janela");
            windows.Close();

            // 1.4 seconds at speed 10 must make at least 2 seaweed rubber.
            host.Speed = 10;
            await Seconds(1.4);
            host.Speed = 1;
            await Frames(2);
            var made = world.Machines.StateOf(furnace.Id).Output.GetValueOrDefault("seaweed_rubber");
            Check(made >= 2, $"alga vira borracha de alga ({made})");
            var furnaceGo = game.FindChild($"Building_{furnace.Id}", true, false);
            Check(furnaceGo != null && furnaceGo.FindChildren("Particles", "GPUParticles3D", true, false)
                .OfType<GpuParticles3D>().Any(), "fornalha tem fumaça na chaminé");
            await Shot("16b-fornalha");
        }

        // fazenda automática: o plantador planta mudas em volta (na água, alga)
        // e a colheitadeira corta as árvores adultas
        async Task FarmChecks(Node game, SimulationHost host, World world)
        {
            // The player's position is saved as a tuple and restored at the end and when no layout
            // is found.
            GD.Print("-- fazenda automática (plantador, colheitadeira)");
            Check(new[] { "planter", "harvester", "nursery", "nursery_sapling" }.All(world.Progression.IsUnlocked),
                  "plantador, colheitadeira e viveiro liberados no capítulo 1");
            var pos = (world.Player.X, world.Player.Z);
            world.Inventory.Add("plank", 120);
            world.Inventory.Add("log", 20);
            world.Inventory.Add("wooden_gear", 20);
            world.Inventory.Add("stone", 20);
            await Frames(1);

            // The layout search teleports the player to each river anchor it tries, so the
            // position is restored later.
            var layout = FindFarmLayout(world);
            Check(layout != null, "achou lugar para roda + engrenagem + plantador + colheitadeira");
            if (layout == null) { world.Player.Teleport(pos.Item1, pos.Item2); return; }
            world.Submit(new PlaceCommand("water_wheel", layout.Value.Wheel, layout.Value.WheelFacing), 1);
            world.Submit(new PlaceCommand("cogwheel", layout.Value.Cog, layout.Value.Dir), 1);
            world.Submit(new PlaceCommand("planter", layout.Value.Planter, Direction.South), 1);
            world.Submit(new PlaceCommand("harvester", layout.Value.Harvester, Direction.South), 1);
            await Frames(1);
            await Ticks(host, 2);
            var planter = world.Buildings.At(layout.Value.Planter);
            var harvester = world.Buildings.At(layout.Value.Harvester);
            Check(planter != null && harvester != null, "plantador e colheitadeira construídos");
            if (planter == null || harvester == null) return;
            // Both machines must sit on a powered kinetic network, reached through the cogwheel
            // from the wheel.
            Check(world.Kinetics.NetworkOf(planter.Id) is { Powered: true } && world.Kinetics.NetworkOf(harvester.Id) is { Powered: true },
                  "os dois ligados na roda d'água pela engrenagem");
            // Free counts grass or water tiles in the planter's area with no feature and no
            // building, taken before planting starts.
            var area = world.Machines.FarmArea(planter).ToList();
            var free = area.Count(t =>
            {
                var ti = world.Map.GetTile(t);
                return ti.Terrain is Terrain.Grass or Terrain.Water && ti.Feature == Feature.None && !world.Buildings.IsOccupied(t);
            });

            world.Inventory.Add("sapling", 6);
            world.Inventory.Add("seaweed", 3);
            world.Inventory.Add("compost", 24);
            var windows = game.GetNode<GameWindows>("%GameWindows");
            windows.Show(GameWindows.Kind.Machine, planter.Id);
            await Frames(2);
            Check(FindAll<Label>(game).Any(x => x.Text.StartsWith("Planta mudas")), "janela do plantador explica o que ele faz");
            var farmArea = game.FindChild("FarmArea", true, false) as MultiMeshInstance3D;
            Check(farmArea != null && farmArea.Visible && farmArea.Multimesh.InstanceCount == area.Count,
                  "área do plantador marcada no chão");
            // Saplings go in by clicking the slot in the machine window, and seaweed by command,
            // so both input paths are used.
            Press(FindAll<Button>(game).FirstOrDefault(b => b.TooltipText == "Muda" && b.IsVisibleInTree() && b.GetParent() is GridContainer));
            world.Submit(new InsertCommand(layout.Value.Planter, "seaweed", int.MaxValue), 1);
            await Frames(1);
            await Ticks(host, 2);
            Check(world.Inventory.Count("sapling") == 0 && world.Machines.StateOf(planter.Id).Input.GetValueOrDefault("sapling") >= 6,
                  "mudas entram no plantador pela janela");
            Check(world.Machines.Status(planter) == MachineStatus.Working, "plantador trabalhando");
            await Frames(2);
            await Shot("18-plantador-janela");
            windows.Close();

            host.Speed = 20;
            await Seconds(1.2);
            host.Speed = 1;
            var planted = area.Count(t => world.Map.GetTile(t).Feature == Feature.Plant);
            // Seaweed counts only where a regrowth entry exists, which separates tiles the planter
            // seeded from seaweed already there.
            var seaweed = area.Count(t => world.Map.GetTile(t).Feature == Feature.Seaweed && world.Regrowth.ContainsKey(t));
            Check(planted >= 3, $"plantador planta as mudas em volta ({planted})");
            // The seaweed check is skipped when the area had no free tile; the message shows the
            // expected count capped at 3.
            Check(free == 0 || seaweed >= 1, $"plantador semeia alga na água ({seaweed} de {Math.Min(free, 3)})");
            // Compost inserted into the planter, then 2.5 seconds at speed 20, lets trees mature
            // so the harvester has something to cut.
            world.Submit(new InsertCommand(layout.Value.Planter, "compost", int.MaxValue), 1);
            await Frames(1);
            host.Speed = 20;
            await Seconds(2.5);
            host.Speed = 1;
            await Frames(2);

            var stocked = world.Machines.StateOf(harvester.Id);
            Check(stocked.Output.GetValueOrDefault("log") > 0 && stocked.Output.GetValueOrDefault("leaves") > 0,
                  $"colheitadeira corta as árvores adultas (troncos {stocked.Output.GetValueOrDefault("log")}, folhas {stocked.Output.GetValueOrDefault("leaves")})");
            var harvesterGo = game.FindChild($"Building_{harvester.Id}", true, false);
            Check(harvesterGo?.FindChild("Spin", true, false) != null, "colheitadeira usa o modelo do Blender (guindaste giratório)");

            windows.Show(GameWindows.Kind.Machine, harvester.Id);
            await Frames(2);
            Check(FindAll<Label>(game).Any(x => x.Text.StartsWith("Corta árvores")), "janela da colheitadeira");
            await Shot("18b-colheitadeira-janela");
            var beforeLogs = world.Inventory.Count("log");
            // The harvester's log slot is clicked to take its output; the log count must rise
            // afterwards.
            Press(FindAll<Button>(game).FirstOrDefault(b => b.TooltipText.StartsWith("Tronco (clique para retirar)") && b.IsVisibleInTree()));
            await Frames(1);
            await Ticks(host, 2);
            Check(world.Inventory.Count("log") > beforeLogs, "retirar a saída da colheitadeira");
            windows.Close();

            for (var i = 0; i < 4; i++)
                Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
            await Seconds(0.6);
            await Shot("18c-fazenda");
            world.Player.Teleport(pos.Item1, pos.Item2);
            await Frames(2);
        }

        /// <summary>
        /// Checks the chapter 2 unlocks, then places a drill next to a rock vein and checks its
        /// area and window. It confirms a washer cannot go on the player's inland tile, and builds
        /// a smart splitter whose output filter is set by command and shown in its window.
        /// </summary>
        async Task StoneChecks(Node game, SimulationHost host, World world)
        {
            GD.Print("-- capítulo 2 (perfuratriz, lavadora)");
            Check(new[] { "drill", "crusher", "sieve", "washer", "smelt_alloy" }.All(world.Progression.IsUnlocked),
                  "perfuratriz, britador, peneira, lavadora e liga bruta liberados no capítulo 2");
            var before = (world.Player.X, world.Player.Z);
            world.Inventory.Add("plank", 60);
            world.Inventory.Add("wooden_gear", 20);
            world.Inventory.Add("stone", 40);

            // a perfuratriz vai encostada num veio de rocha, com o jogador ao lado
            GridPos? drillSpot = null;
            var sc = world.Map.Spawn;
            // For r from 0 to 14 the whole square of radius r is scanned again, so the nearest
            // squares are checked first. For each rock vein, its four neighbours are tried as the
            // drill spot, with the player moved onto each one before CanPlace is asked.
            for (var r = 0; r <= 14 && drillSpot == null; r++)
                for (var dz = -r; dz <= r && drillSpot == null; dz++)
                    for (var dx = -r; dx <= r && drillSpot == null; dx++)
                    {
                        var t = new GridPos(sc.X + dx, sc.Z + dz);
                        if (world.Map.GetTile(t).Feature != Feature.RockVein) continue;
                        foreach (var dir in new[] { Direction.North, Direction.East, Direction.South, Direction.West })
                        {
                            var n = t.Neighbor(dir);
                            world.Player.Teleport(n.X + 0.5, n.Z + 0.5);
                            if (world.CanPlace("drill", n, Direction.South) == ActionError.None) { drillSpot = n; break; }
                        }
                    }
            Check(drillSpot != null, "achou lugar para a perfuratriz encostada num veio de rocha");
            var windows = game.GetNode<GameWindows>("%GameWindows");
            if (drillSpot != null)
            {
                world.Submit(new PlaceCommand("drill", drillSpot.Value, Direction.South), 1);
                await Frames(1);
                await Ticks(host, 2);
                var drill = world.Buildings.At(drillSpot.Value);
                Check(drill?.MachineId == "drill", "perfuratriz construída");
                if (drill != null)
                {
                    var drillGo = game.FindChild($"Building_{drill.Id}", true, false);
                    Check(drillGo?.FindChild("Spin", true, false) != null, "perfuratriz usa o modelo do Blender (broca giratória)");
                    // The drill's own tile must not be mineable, while at least one cell in its
                    // work area must be.
                    Check(world.MachineMineable(drillSpot.Value) == null
                          && world.Machines.FarmArea(drill).Any(cell => world.MachineMineable(cell) != null),
                          "o veio fica na área da perfuratriz");
                    windows.Show(GameWindows.Kind.Machine, drill.Id);
                    await Frames(2);
                    Check(FindAll<Label>(game).Any(x => x.Text.StartsWith("Minera os veios")), "janela da perfuratriz explica o que ela faz");
                    await Shot("19-perfuratriz-janela");
                    windows.Close();
                    for (var i = 0; i < 4; i++)
                        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
                    await Seconds(0.6);
                    await Shot("19b-perfuratriz");
                }
            }

            // a lavadora só funciona perto da água
            var away = world.Player.Tile;
            // The washer is tested on the tile the player stands on; being out of reach, occupied
            // or away from the shore are all accepted refusals.
            var washerError = world.CanPlace("washer", away, Direction.South);
            Check(washerError is ActionError.OutOfReach or ActionError.Occupied or ActionError.NeedsShore, "lavadora só na beira d'água");

            world.Player.Teleport(before.Item1, before.Item2);
            await Frames(2);

            // divisor inteligente com um filtro por saída
            foreach (var stack in world.Data.Machines["smart_splitter"].Cost)
                world.Inventory.Add(stack.Item, stack.Count);
            var splitterSpot = FreeSpotNearPlayer(world, "smart_splitter");
            Check(splitterSpot != null, "achou lugar para o divisor inteligente");
            if (splitterSpot == null) return;
            world.Submit(new PlaceCommand("smart_splitter", splitterSpot.Value, Direction.South), 1);
            await Ticks(host, 2);
            var smartSplitter = world.Buildings.At(splitterSpot.Value);
            Check(smartSplitter?.MachineId == "smart_splitter", "divisor inteligente construído");
            if (smartSplitter == null) return;
            // Output 0 is given a log filter by command; the window must then show the same value
            // in its first option button.
            world.Submit(new SetBeltFilterCommand(splitterSpot.Value, 0, "log"), 1);
            await Ticks(host, 2);
            Check(world.Belts.StateOf(smartSplitter.Id)?.Filters[0] == "log", "filtro do divisor inteligente muda por comando");
            windows.Show(GameWindows.Kind.BeltFilter, smartSplitter.Id);
            await Frames(2);
            var filterButtons = FindAll<OptionButton>(game).Where(b => b.IsVisibleInTree()).ToList();
            // Three visible option buttons are expected, one per splitter output.
            Check(filterButtons.Count == 3 && filterButtons[0].Text == "Tronco",
                  $"janela do divisor inteligente: um filtro por saída ({filterButtons.Count}, {filterButtons.FirstOrDefault()?.Text})");
            await Shot("20-divisor-inteligente");
            windows.Close();
        }

        /// <summary>
        /// Searches outward from the spawn in square rings: the loops cover the full square but
        /// skip cells whose Chebyshev distance is not the ring, so ring 1 visits 8 cells and ring 2
        /// visits 16. Each river anchor is tried with every wheel facing. The player is teleported
        /// onto it, which leaves them at the last anchor tried.
        /// </summary>
        static FarmLayout? FindFarmLayout(World w)
        {
            var wheelDef = w.Data.Machines["water_wheel"];
            var spawn = w.Map.Spawn;
            for (var ring = 0; ring <= 16; ring++)
                for (var dz = -ring; dz <= ring; dz++)
                    for (var dx = -ring; dx <= ring; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                        var anchor = new GridPos(spawn.X + dx, spawn.Z + dz);
                        if (w.Map.GetTile(anchor).Terrain != Terrain.River) continue;
                        w.Player.Teleport(anchor.X + 0.5, anchor.Z + 0.5);
                        foreach (var wdir in Enum.GetValues<Direction>())
                        {
                            if (w.CanPlace("water_wheel", anchor, wdir) != ActionError.None) continue;
                            var (width, length) = Footprint.Size(wheelDef, wdir);
                            // A temporary Building with id 0 is built only to ask
                            // KineticSystem.Ports where the wheel's ports would be for this facing
                            // and footprint.
                            foreach (var (portPos, portDir) in KineticSystem.Ports(
                                         new Building(0, "water_wheel", Footprint.Origin(anchor, width, length), wdir, width, length), wheelDef))
                            {
                                // The cogwheel goes directly outside the port, the planter one
                                // step further out, and the harvester beside the cogwheel on
                                // either side.
                                var cog = portPos.Neighbor(portDir);
                                var planter = cog.Neighbor(portDir);
                                if (w.CanPlace("cogwheel", cog, portDir) != ActionError.None) continue;
                                if (w.CanPlace("planter", planter, Direction.South) != ActionError.None) continue;
                                foreach (var side in new[] { portDir.RotateClockwise(), portDir.RotateCounterClockwise() })
                                {
                                    var harvester = cog.Neighbor(side);
                                    if (w.CanPlace("harvester", harvester, Direction.South) == ActionError.None)
                                        return new FarmLayout(anchor, wdir, cog, portDir, planter, harvester);
                                }
                            }
                        }
                    }
            return null;
        }

        /// <summary>
        /// Tries layouts where two belts leave the saw origin forward, clockwise or
        /// counterclockwise, then turn left or right into a depot. If none fits, it falls back to
        /// one straight belt with the depot right after it, and returns null when neither fits.
        /// </summary>
        static BeltLayout? FindBeltLayout(World w, GridPos saw, Direction dir)
        {
            bool Ok(string id, GridPos p, Direction d) => w.CanPlace(id, p, d) == ActionError.None;
            var candidates = new[] { dir, dir.RotateClockwise(), dir.RotateCounterClockwise() };
            foreach (var belt in candidates)
            {
                Direction[] arms = { belt.RotateClockwise(), belt.RotateCounterClockwise() };
                foreach (var arm in arms)
                {
                    var p1 = saw.Neighbor(belt);
                    var p2 = p1.Neighbor(belt);
                    var arm2 = p2.Neighbor(arm);
                    // The second belt faces the turn direction so items leave it toward the depot
                    // one tile further along.
                    if (Ok("belt", p1, belt) && Ok("belt", p2, arm) && Ok("depot", arm2, Direction.North))
                        return new BeltLayout(new() { (p1, belt), (p2, arm) }, arm2);
                }
            }
            // uma esteira só, reto até o depósito
            foreach (var belt in candidates)
            {
                var p1 = saw.Neighbor(belt);
                var arm2 = p1.Neighbor(belt);
                if (Ok("belt", p1, belt) && Ok("depot", arm2, Direction.North))
                    return new BeltLayout(new() { (p1, belt) }, arm2);
            }
            return null;
        }

        /// <summary>
        /// For r from 1 to 3 the whole square of radius r is scanned row by row, so r = 1 already
        /// includes the player's own tile. The first position where the machine can be placed
        /// facing North is returned.
        /// </summary>
        static GridPos? FreeSpotNearPlayer(World w, string machineId)
        {
            var start = w.Player.Tile;
            for (var r = 1; r <= 3; r++)
                for (var dz = -r; dz <= r; dz++)
                    for (var dx = -r; dx <= r; dx++)
                    {
                        var p = new GridPos(start.X + dx, start.Z + dz);
                        if (w.CanPlace(machineId, p, Direction.North) == ActionError.None) return p;
                    }
            return null;
        }

        /// <summary>
        /// Picks a valid launch pad position in the 11 × 11 square around the player that lies
        /// farthest, by Manhattan distance, from any non-solid tile in the 21 × 21 square around
        /// it. Ties keep the first found, since the comparison is strict.
        /// </summary>
        static GridPos? FindPadSpot(World w)
        {
            var start = w.Player.Tile;
            // a plataforma fica o mais longe possível do que não é chão firme
            var reserved = new List<GridPos>();
            for (var r = -10; r <= 10; r++)
                for (var dx = -10; dx <= 10; dx++)
                {
                    var p = new GridPos(start.X + dx, start.Z + r);
                    if (!w.Map.GetTile(p).IsSolidGround) reserved.Add(p);
                }
            GridPos? best = null;
            var bestGap = -1;
            for (var dz = -5; dz <= 5; dz++)
                for (var dx = -5; dx <= 5; dx++)
                {
                    var p = new GridPos(start.X + dx, start.Z + dz);
                    if (w.CanPlace("launch_pad", p, Direction.South) != ActionError.None) continue;
                    // With no non-solid tile nearby every candidate scores 99, so the first valid
                    // position wins.
                    var gap = reserved.Count == 0 ? 99 : reserved.Min(r => r.ManhattanDistance(p));
                    if (gap > bestGap) { best = p; bestGap = gap; }
                }
            return best;
        }

        /// <summary>
        /// Scans a 9 × 9 square around the spawn row by row for a river tile where the wheel fits.
        /// It looks for a port whose next tile takes a shaft and whose tile after that is solid,
        /// empty, unoccupied, not water and within reach for the saw. Unlike FindFarmLayout it does
        /// not move the player.
        /// </summary>
        static WheelLayout? FindWheelLayout(World w)
        {
            var wheelDef = w.Data.Machines["water_wheel"];
            var spawn = w.Map.Spawn;
            for (var dz = -4; dz <= 4; dz++)
                for (var dx = -4; dx <= 4; dx++)
                {
                    var anchor = new GridPos(spawn.X + dx, spawn.Z + dz);
                    if (w.Map.GetTile(anchor).Terrain != Terrain.River) continue;
                    foreach (var wdir in Enum.GetValues<Direction>())
                    {
                        if (w.CanPlace("water_wheel", anchor, wdir) != ActionError.None) continue;
                        var (width, length) = Footprint.Size(wheelDef, wdir);
                        foreach (var (portPos, portDir) in KineticSystem.Ports(
                                     new Building(0, "water_wheel", Footprint.Origin(anchor, width, length), wdir, width, length), wheelDef))
                        {
                            var shaft = portPos.Neighbor(portDir);
                            var saw = shaft.Neighbor(portDir);
                            var tile = w.Map.GetTile(saw);
                            var sawOk = tile.IsSolidGround && tile.Feature == Feature.None && !w.Buildings.IsOccupied(saw)
                                        && tile.Terrain != Terrain.Water && w.Player.CanReach(saw);
                            if (sawOk && w.CanPlace("shaft", shaft, portDir) == ActionError.None)
                                return new WheelLayout(anchor, wdir, shaft, saw, portDir);
                        }
                    }
                }
            return null;
        }

        // ---- helpers ----

        async Task Shot(string name)
        {
            var args = OS.GetCmdlineUserArgs();
            var i = Array.IndexOf(args, "--shots");
            if (i < 0 || i + 1 >= args.Length || DisplayServer.GetName() == "headless") return;
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var img = GetViewport().GetTexture().GetImage();
            img.SavePng(System.IO.Path.Combine(args[i + 1], name + ".png"));
        }

        /// <summary>
        /// Prints an aligned ok or FALHA line for every check, and counts only failures.
        /// </summary>
        void Check(bool ok, string what)
        {
            GD.Print((ok ? "  ok     " : "  FALHA  ") + what);
            if (!ok) _failures++;
        }

        /// <summary>
        /// Each iteration waits for the next process frame of the scene tree.
        /// </summary>
        async Task Frames(int n)
        {
            for (var i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        /// <summary>
        /// Waits until the world tick has advanced by n, but for at most 600 frames, so a paused or
        /// stalled simulation cannot hang the run.
        /// </summary>
        async Task Ticks(SimulationHost host, int n)
        {
            var target = host.World.Tick + n;
            for (var guard = 0; host.World.Tick < target && guard < 600; guard++) await Frames(1);
        }

        async Task Seconds(double s)
        {
            // A one-shot scene tree timer, so the wait is in seconds rather than frames.
            await ToSignal(GetTree().CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        }

        /// <summary>
        /// Emits Pressed directly, so no mouse position or focus is needed; a null button is
        /// ignored.
        /// </summary>
        static void Press(Button? b) => b?.EmitSignal(BaseButton.SignalName.Pressed);

        static void Key(Godot.Key key, bool pressed)
        {
            // The key event is fed through Input as if it came from the keyboard, with physical
            // and logical keycodes both set, so actions mapped either way react.
            Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Keycode = key, Pressed = pressed });
        }

        /// <summary>
        /// Matches exact text and only buttons visible in the tree, so buttons on hidden pages are
        /// not found.
        /// </summary>
        static Button? FindButton(Node root, string text) =>
            FindAll<Button>(root).FirstOrDefault(b => b.Text == text && b.IsVisibleInTree());

        /// <summary>
        /// Labels already queued for deletion are skipped, so a list that has just been rebuilt is
        /// not matched by its old rows; visibility is not required.
        /// </summary>
        static Label? FindLabel(Node root, string text) =>
            FindAll<Label>(root).FirstOrDefault(l => l.Text == text && !l.IsQueuedForDeletion());

        /// <summary>
        /// Lazy depth-first walk: each child is yielded before its descendants, and internal
        /// children are not included.
        /// </summary>
        static IEnumerable<T> FindAll<T>(Node root) where T : Node
        {
            foreach (var child in root.GetChildren(false))
            {
                if (child is T hit) yield return hit;
                foreach (var deep in FindAll<T>(child)) yield return deep;
            }
        }
    }
}
