namespace Torteza.UI;

public partial class GameHud
{
	/// <summary>The bars under the player — harvest progress while cutting, stamina while it is not full —
	/// and one line of hint: what the held garden item does, or how the plant under the mouse is doing.</summary>
	private void UpdateHarvestAndHint()
	{
		var body = _host.Me.Body;
		_harvestBar.Visible = body.HarvestTarget != null && body.HarvestDuration > 0;
		if (_harvestBar.Visible) _harvestBar.Value = body.HarvestProgress / (double)body.HarvestDuration;
		_staminaBar.Visible = body.IsSprinting || body.Stamina < body.MaxStamina;
		_staminaBar.Value = body.Stamina / body.MaxStamina;

		if (_interaction.SelectedItemId is { } held && _interaction.IsGardenItem(held) && Data.Items.TryGetValue(held, out var item))
			_hint.Text = $"{item.Name}: clique no chão para {(item.IsPlantable ? "plantar" : "adubar")} · Esc: guardar";
		else
			_hint.Text = _interaction.HoverTile is { } tile ? Texts.PlantInfo(_host.World, tile, body) : "";
	}
}
