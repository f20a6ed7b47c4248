/*
 * Builds a heads-up display entirely in code, in three parts: a top-right objective column with
 * the chapter title, collapsible story text, per-goal progress rows and a crafting-queue bar; a
 * bottom-center stack with harvest and stamina bars and a hint label; and a top-center stack of
 * toasts. _Ready resolves the simulation host and interaction controller, builds the three areas
 * and then subscribes to the host's simulation events, which _ExitTree unsubscribes. Each frame,
 * _Process rebuilds the goal rows only when the local inventory version or the current chapter id
 * has changed. It then refreshes the goals and the crafting queue in place and calls
 * UpdateHarvestAndHint. Simulation events become short toasts that fade out.
 */
using System.Linq;
using Torteza.Game;
using Torteza.Net;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Godot;
using static Torteza.UI.UiKit;

namespace Torteza.UI;

/// <summary>
/// HUD built by hand in code. The objective sits in the top-right, tucked away
/// like a cozy quest panel.
/// </summary>
public partial class GameHud : Control
{
	/// <summary>
	/// Used as the right column's width, as the story text's minimum width (less 24) and as half
	/// the width of the toast stack.
	/// </summary>
	private const float ColumnWidth = 320;
	private SimulationHost _host = null!;
	private InteractionController _interaction = null!;

	private Label _chapterTitle = null!;
	private Label _chapterDescription = null!;
	private VBoxContainer _goals = null!;
	/// <summary>
	/// One entry per goal of the current chapter, in goal order; UpdateGoals reads it by index
	/// alongside chapter.Goals, so the two lists must stay in the same order.
	/// </summary>
	private readonly System.Collections.Generic.List<(Label label, ProgressBar bar)> _goalRows = new();
	private Label _readyLabel = null!;
	private Button _storyToggle = null!;
	/// <summary>
	/// Seconds left before the story text collapses by itself; zero or less means no countdown is
	/// running.
	/// </summary>
	private double _storyTimer;
	private const double StorySeconds = 40;
	private Label _queueLabel = null!;
	private ProgressBar _queueBar = null!;
	private ProgressBar _harvestBar = null!;
	private ProgressBar _staminaBar = null!;
	private Label _hint = null!;
	private VBoxContainer _toasts = null!;

	/// <summary>
	/// Both start at -1 so the first frame sees a change and builds the objective, as long as the
	/// real inventory version or chapter id is not -1.
	/// </summary>
	private int _inventoryVersion = -1;
	private int _chapterShown = -1;
	/// <summary>
	/// Toast compares against these to drop the same text repeated within one second.
	/// </summary>
	private string _lastToast = "";
	private double _lastToastTime;

	private GameData Data => _host.World.Data;

	public override void _Ready()
	{
		// The "%" prefix looks nodes up by scene-unique name, so both must be marked unique in the
		// scene.
		_host = GetNode<SimulationHost>("%SimulationHost");
		_interaction = GetNode<InteractionController>("%InteractionController");
		SetAnchorsPreset(LayoutPreset.FullRect);
		// The HUD covers the whole screen, so it ignores the mouse to let clicks reach the game
		// below; each container built here does the same.
		MouseFilter = MouseFilterEnum.Ignore;

		BuildRightColumn();
		BuildBottom();
		BuildToasts();
		// Subscribes only after the toast stack exists, because OnSimEvent adds labels to it.
		_host.EventRaised += OnSimEvent;
	}

	/// <summary>
	/// Detaches the handler so the host no longer calls into a HUD that has left the tree.
	/// </summary>
	public override void _ExitTree() => _host.EventRaised -= OnSimEvent;

	private void BuildRightColumn()
	{
		var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		column.AddThemeConstantOverride("separation", 8);
		column.SetAnchorsPreset(LayoutPreset.TopRight);
		// With the column anchored to the right edge, a width of 320 puts the left edge at -332
		// and the right edge at -12, so the column is 320 wide with a 12 px margin;
		// GrowDirection.Begin makes wider content extend to the left.
		column.OffsetLeft = -ColumnWidth - 12;
		column.OffsetRight = -12;
		column.OffsetTop = 12;
		column.GrowHorizontal = GrowDirection.Begin;
		AddChild(column);

		var objective = Panel(column, "Objetivo");
		_chapterTitle = Title("", 22);
		_chapterTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_chapterDescription = Label("", fontSize: 14, alpha: 0.75f);
		_chapterDescription.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_chapterDescription.CustomMinimumSize = new Vector2(ColumnWidth - 24, 0);
		_goals = new VBoxContainer();

		var titleRow = new HBoxContainer();
		titleRow.AddChild(_chapterTitle);
		_storyToggle = new Button
		{
			Name = "StoryToggle",
			ThemeTypeVariation = UiTheme.Flat,
			FocusMode = FocusModeEnum.None,
			TooltipText = "Mostrar/esconder a história do capítulo",
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		// Flips the story's visibility; SetStory also zeroes the timer, so toggling by hand
		// cancels the automatic collapse.
		_storyToggle.Pressed += () => SetStory(!_chapterDescription.Visible);
		titleRow.AddChild(_storyToggle);
		objective.AddChild(titleRow);
		objective.AddChild(_chapterDescription);
		objective.AddChild(_goals);
		_queueLabel = Label("", 13, 0.75f);
		// MaxValue 1 means Value is set as a fraction from 0 to 1.
		_queueBar = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8), MaxValue = 1 };
		objective.AddChild(_queueLabel);
		objective.AddChild(_queueBar);

		var hints = Label("B: construir · Tab: inventário · 1–9: hotbar", fontSize: 13, alpha: 0.65f);
		hints.AddThemeColorOverride("font_color", new Color(UiTheme.Text, 0.85f));
		hints.AddThemeColorOverride("font_outline_color", new Color(UiTheme.Ink, 0.85f));
		hints.AddThemeConstantOverride("outline_size", 5);
		hints.HorizontalAlignment = HorizontalAlignment.Right;
		column.AddChild(hints);
	}

	private void BuildBottom()
	{
		var bottom = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.End };
		bottom.SetAnchorsPreset(LayoutPreset.CenterBottom);
		// Sit above the hotbar + footer so prompts and bars read as a HUD, not a wall.
		bottom.OffsetLeft = -300;
		bottom.OffsetRight = 300;
		// The box is 600 px wide, centered, and sits between 206 and 124 px above the bottom edge;
		// GrowDirection.Begin makes taller content extend upward.
		bottom.OffsetTop = -206;
		bottom.OffsetBottom = -124;
		bottom.GrowHorizontal = GrowDirection.Both;
		bottom.GrowVertical = GrowDirection.Begin;
		AddChild(bottom);

		_harvestBar = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 10), MaxValue = 1, Visible = false };
		bottom.AddChild(_harvestBar);
		_staminaBar = new ProgressBar
		{
			Name = "Stamina",
			ShowPercentage = false,
			CustomMinimumSize = new Vector2(220, 8),
			MaxValue = 1,
			Visible = false,
			SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
			TooltipText = "Estamina (Shift: correr)",
		};
		bottom.AddChild(_staminaBar);

		_hint = Label("", fontSize: 16, alpha: 1f);
		_hint.HorizontalAlignment = HorizontalAlignment.Center;
		_hint.AddThemeFontOverride("font", UiTheme.Bold);
		_hint.AddThemeColorOverride("font_outline_color", new Color(UiTheme.Ink, 0.9f));
		_hint.AddThemeConstantOverride("outline_size", 6);
		bottom.AddChild(_hint);
	}

	private void BuildToasts()
	{
		_toasts = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_toasts.SetAnchorsPreset(LayoutPreset.CenterTop);
		_toasts.OffsetLeft = -ColumnWidth;
		_toasts.OffsetRight = ColumnWidth;
		_toasts.OffsetTop = 70;
		_toasts.GrowHorizontal = GrowDirection.Both;
		AddChild(_toasts);
	}

	/// <summary>
	/// Returns the inner VBox under the caption, so callers add content there rather than to the
	/// PanelContainer.
	/// </summary>
	private static VBoxContainer Panel(Control parent, string title)
	{
		var panel = new PanelContainer { ThemeTypeVariation = UiTheme.Plate };
		parent.AddChild(panel);
		var padder = new MarginContainer();
		foreach (var side in new[] { "left", "right", "top", "bottom" })
			padder.AddThemeConstantOverride("margin_" + side, 6);
		panel.AddChild(padder);
		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 6);
		padder.AddChild(box);
		box.AddChild(Caption(title));
		return box;
	}

	public override void _Process(double delta)
	{
		var world = _host.World;
		if (_host.Me.Inventory.Version != _inventoryVersion || world.Progression.CurrentChapterId != _chapterShown)
		{
			// This must be read before _chapterShown is updated below, or it would always be
			// false.
			var chapterChanged = world.Progression.CurrentChapterId != _chapterShown;
			_inventoryVersion = _host.Me.Inventory.Version;
			_chapterShown = world.Progression.CurrentChapterId;
			RebuildObjective();
			if (chapterChanged)
			{
				SetStory(true);
				// This is set after SetStory(true), because SetStory resets the timer to zero.
				_storyTimer = StorySeconds;
			}
		}

		if (_storyTimer > 0)
		{
			_storyTimer -= delta;
			if (_storyTimer <= 0)
				SetStory(false);
		}

		UpdateGoals();
		UpdateQueue();
		UpdateHarvestAndHint();
	}

	private void RebuildObjective()
	{
		var chapter = _host.World.Progression.CurrentChapter;
		// A null chapter means there is no chapter left, and the end-of-content text is shown.
		_chapterTitle.Text = chapter is null ? "Fim do protótipo" : $"Capítulo {chapter.Id}: {chapter.Name}";
		_chapterDescription.Text = chapter?.Description ?? "Você concluiu todo o conteúdo disponível.";

		// QueueFree is deferred, so old rows stay until the frame ends; clearing _goalRows at once
		// makes later updates touch only the new rows. The old ready label is freed here too.
		foreach (var child in _goals.GetChildren(false))
			child.QueueFree();
		_goalRows.Clear();
		if (chapter is null)
			return;
		_goals.AddThemeConstantOverride("separation", 6);
		foreach (var goal in chapter.Goals)
		{
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 8);
			row.AddChild(new TextureRect
			{
				Texture = Torteza.View.ModelLibrary.Icon(goal.Item),
				CustomMinimumSize = new Vector2(34, 34),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			});
			var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			column.AddThemeConstantOverride("separation", 2);
			var label = Label("", 14);
			var bar = new ProgressBar { ShowPercentage = false, MaxValue = 1, CustomMinimumSize = new Vector2(0, 10) };
			column.AddChild(label);
			column.AddChild(bar);
			row.AddChild(column);
			_goals.AddChild(row);
			_goalRows.Add((label, bar));
		}
		// The ready label is added after every goal row, so it is always the last child of _goals.
		_readyLabel = Label("", 15);
		_readyLabel.Name = "ReadyToLaunch";
		_readyLabel.AddThemeColorOverride("font_color", UiTheme.Gold);
		_readyLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_goals.AddChild(_readyLabel);
	}

	private void SetStory(bool open)
	{
		_chapterDescription.Visible = open;
		_storyToggle.Text = open ? "▴" : "▾";
		_storyTimer = 0;
	}

	private void UpdateGoals()
	{
		var chapter = _host.World.Progression.CurrentChapter;
		if (chapter is null) return;
		// The loop is bounded by both counts, so a mismatch between rows and goals cannot index
		// out of range.
		for (var i = 0; i < chapter.Goals.Length && i < _goalRows.Count; i++)
		{
			var goal = chapter.Goals[i];
			var progress = _host.World.Progression.GoalProgress(_host.World, goal);
			var (label, bar) = _goalRows[i];
			var done = progress >= goal.Count;
			label.Text = (done ? "✔ " : "") + Texts.Goal(Data, goal, progress);
			label.AddThemeColorOverride("font_color", done ? UiTheme.Good : UiTheme.Text);
			// Progress 3 of Count 5 gives 0.6; a Count of 0 divides by 1 instead; the clamp turns
			// 7 of 5 into 1.
			bar.Value = System.Math.Clamp(progress / (double)System.Math.Max(1, goal.Count), 0, 1);
		}
		// The ready text is refreshed only once the rows match the chapter's goals.
		if (_goalRows.Count == chapter.Goals.Length && _readyLabel is not null)
		{
			_readyLabel.Text = _host.World.Progression.ReadyToLaunch(_host.World)
				? "★ Tudo entregue! Vá à plataforma e aperte Lançar"
				: "";
			// An empty text hides the label so it takes no space in the column.
			_readyLabel.Visible = _readyLabel.Text.Length > 0;
		}
	}

	private void UpdateQueue()
	{
		var jobs = _host.Me.Crafting.Jobs;
		if (jobs.Count == 0)
		{
			_queueLabel.Text = "";
			_queueLabel.Visible = _queueBar.Visible = false;
			return;
		}
		// Only the first job shows its output and progress; the others are only counted, so three
		// jobs add "(+2 na fila)".
		var job = jobs[0];
		var recipe = Data.Recipes[job.RecipeId];
		_queueLabel.Text = "Fabricando " + Texts.Stacks(Data, recipe.Outputs) + (jobs.Count > 1 ? $"  (+{jobs.Count - 1} na fila)" : "");
		_queueLabel.Visible = _queueBar.Visible = true;
		// Progress in ticks divided by the recipe's total ticks gives the 0–1 fraction the bar
		// expects.
		_queueBar.Value = job.Progress / (double)World.TicksOf(recipe);
	}

	private void OnSimEvent(SimEvent e)
	{
		// Co-op partners: no dashboards to watch — a momentary toast is enough.
		if (e is PlayerJoined j && j.Id != _host.LocalPlayerId)
		{
			Toast(j.Name + " entrou no mundo", new Color("9fd7ff"), size: 18, seconds: 4);
			return;
		}
		// Join and leave events for other players are handled before the IsMine filter below,
		// which would otherwise drop them.
		if (e is PlayerLeft l && l.Id != _host.LocalPlayerId)
		{
			Toast(l.Name + " saiu do mundo", new Color("9fb4c8"), size: 18, seconds: 4);
			return;
		}
		// Every case after this point reacts only to events that belong to the local player.
		if (!_host.IsMine(e)) return;
		switch (e)
		{
			case ActionRejected r:
				Toast(Texts.Error(r.Error), new Color(1f, 0.75f, 0.6f)); break;
			case MachinePlaced p:
				Toast("Construído: " + Texts.ItemName(Data, p.MachineId), new Color(0.8f, 1f, 0.8f)); break;
			case ChapterReady:
				Toast("Tudo entregue! Vá à plataforma de lançamento e aperte Lançar",
					new Color("e3c770"), size: 20, seconds: 5); break;
			case Launched:
				Toast("Lançamento! Mais uma etapa do foguete pronta.", new Color("ffd27a"), size: 24, seconds: 4); break;
			case ChapterCompleted completed:
				// First throws InvalidOperationException if no chapter has the completed id.
				var done = Data.Chapters.First(ch => ch.Id == completed.ChapterId);
				// Read from progression as it stands when the event is handled; when it is null,
				// only the completion toast is shown.
				var next = _host.World.Progression.CurrentChapter;
				Toast($"Capítulo {done.Id} concluído: {done.Name}!", new Color("e3c770"), size: 28, seconds: 5);
				if (next is not null)
					Toast($"Começa o capítulo {next.Id}: {next.Name}", Colors.White, size: 18, seconds: 5);
				break;
		}
	}

	private void Toast(string text, Color color, int size = 16, double seconds = 2.5)
	{
		var now = Time.GetTicksMsec() / 1000.0;
		// If the same text was shown at 9.5 s, a repeat at 10.2 s is dropped and a repeat at 10.6
		// s is shown.
		if (text == _lastToast && now - _lastToastTime < 1.0) return;
		_lastToast = text;
		_lastToastTime = now;
		var label = Label(text, fontSize: size);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		// Toasts of size 20 and up switch to the title font and a thicker outline.
		label.AddThemeFontOverride("font", size >= 20 ? UiTheme.Title : UiTheme.Bold);
		label.AddThemeColorOverride("font_color", color);
		label.AddThemeColorOverride("font_outline_color", new Color(UiTheme.Ink, 0.9f));
		label.AddThemeConstantOverride("outline_size", size >= 20 ? 9 : 6);
		_toasts.AddChild(label);
		// Each toast waits its given seconds, fades to transparent over 0.6 s and is then freed,
		// and the VBox moves the remaining toasts up.
		var tween = label.CreateTween();
		tween.TweenInterval(seconds);
		tween.TweenProperty(label, "modulate:a", 0.0, 0.6);
		tween.TweenCallback(Callable.From(label.QueueFree));
	}
}
