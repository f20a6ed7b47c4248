/*
 * Turns simulation enums, definitions and world state into short Portuguese HUD strings, as static
 * formatters that read GameData and World without changing them. Item ids become display names
 * through ItemName, which ItemList, Stacks and Goal all share, so an unknown id still prints as
 * the raw id. Wrap breaks long text at spaces. MachineTooltip builds on Wrap, Stacks and BeltRate
 * to assemble a tooltip of sections separated by blank lines.
 */
using System.Collections.Generic;
using System.Linq;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Growth;
using Torteza.Sim.Kinetics;
using Torteza.Sim.Machines;

namespace Torteza.UI
{
    /// <summary>Portuguese strings for the HUD (kept separate from the simulation core).</summary>
    public static class Texts
    {
        /// <summary>
        /// Each listed ActionError gets its own hint; any other value, including ones added to the
        /// enum later, falls to the generic invalid-action message.
        /// </summary>
        public static string Error(ActionError e) => e switch
        {
            ActionError.OutOfReach => "Fora de alcance: chegue mais perto",
            ActionError.NotUnlocked => "Ainda não liberado",
            ActionError.MissingItems => "Faltam itens",
            ActionError.NothingToHarvest => "Nada para coletar aqui",
            ActionError.Occupied => "Já tem uma máquina aqui",
            ActionError.Blocked => "Bloqueado por árvore, rocha ou lago",
            ActionError.NeedsRiver => "Precisa ficar no rio",
            ActionError.NeedsShore => "Precisa ficar na beira d'água (encostada no rio ou lago)",
            ActionError.NeedsLand => "Não pode ficar no rio",
            ActionError.NoBuilding => "Nenhuma máquina aqui",
            ActionError.NotAccepted => "Isso não é usado aqui (ou já foi entregue o suficiente)",
            ActionError.MachineFull => "A máquina está cheia",
            ActionError.NothingToTake => "Nada para retirar",
            ActionError.NeedsWorkbench => "Precisa estar perto de uma bancada (construa uma com B)",
            ActionError.NotGrown => "A árvore ainda está crescendo",
            ActionError.NotPlantable => "Isso não se planta",
            ActionError.BadSoil => "Só dá para plantar em grama ou lama",
            ActionError.NothingToFertilize => "Nenhuma planta aqui",
            ActionError.AlreadyGrown => "Já está adulta",
            ActionError.Unique => "Só pode haver uma plataforma de lançamento",
            ActionError.NotReady => "Ainda faltam peças para lançar",
            ActionError.NeedsWater => "Alga só se planta no leito de lago ou rio",
            _ => "Ação inválida"
        };

        /// <summary>
        /// Unlike Error, an unlisted MachineStatus shows the enum member's own name through
        /// ToString instead of a generic message.
        /// </summary>
        public static string Status(MachineStatus s) => s switch
        {
            MachineStatus.NoRecipe => "Escolha o que produzir",
            MachineStatus.Working => "Trabalhando",
            MachineStatus.Idle => "Parada: coloque itens (à mão ou por esteira)",
            MachineStatus.OutputFull => "Saída cheia: retire os produtos ou ligue uma esteira de saída",
            MachineStatus.NoPower => "Sem força: ligue a uma roda d'água com eixos",
            MachineStatus.Overloaded => "SOBRECARGA: a rede inteira parou",
            MachineStatus.NoFuel => "Sem combustível: ponha tronco, serragem ou carvão",
            MachineStatus.NothingToPlant => "Nada para plantar: a área está cheia",
            MachineStatus.NothingToHarvest => "Esperando algo crescer na área",
            MachineStatus.NoVein => "Sem veio por perto: construa encostada num veio de rocha ou carvão",
            _ => s.ToString()
        };

        /// <summary>What a farm does, in words — header tooltip and UI panels.</summary>
        public static string FarmDescription(FarmDef farm)
        {
            // Side of the square worked area: radius 2 gives 5, so the text reads 5×5 around the
            // farm.
            var side = farm.Radius * 2 + 1;
            // Mines return fixed text that leaves out the area size.
            if (farm.Kind == FarmKind.Mine)
            {
                return "Minera os veios de rocha e carvão encostados nela (nunca se esgotam). A pedra e o carvão saem pelas esteiras viradas para fora dela (pedra → britador → peneira → lavadora → fornalha).";
            }
            // Every kind other than Mine and Plant gets the cutting and harvesting text; only
            // Plant reaches the planting text below.
            if (farm.Kind != FarmKind.Plant)
            {
                return $"Corta árvores adultas e colhe alga crescida numa área de {side}×{side} em volta. " +
                       "Os produtos saem pelas esteiras viradas para fora dela (folhas → viveiro → mudas → plantador fecha o ciclo).";
            }
            return $"Planta mudas na grama/lama e alga no leito da água, numa área de {side}×{side} em volta, do mais perto " +
                   "para o mais longe. Com a área cheia, usa o adubo nas plantas que ainda crescem. Mudas, alga e adubo entram à mão ou por esteira.";
        }

        public static string Network(NetworkInfo? net)
        {
            // A null network gives an empty string, so the caller can show the result without a
            // null check.
            if (net == null) return "";
            // Capacity is tested before overload, so a network with no capacity reports the
            // missing source rather than a load ratio.
            if (net.Capacity <= 0) return "Sem fonte de força";
            // The "0" format rounds to whole numbers, so a load of 12.6 on capacity 10 prints as
            // 13/10.
            if (net.Overloaded) return $"SOBRECARGA {net.Load:0}/{net.Capacity:0}";
            return $"rede {net.Load:0}/{net.Capacity:0} · {net.Rpm:0} RPM";
        }

        public static string ItemList(GameData data, IReadOnlyDictionary<string, int> items)
        {
            // An empty dictionary gives a word instead of the empty string that string.Join would
            // return.
            if (items.Count == 0) return "vazia";
            // Entries follow the dictionary's own enumeration order, each as "Name ×count", joined
            // with commas.
            return string.Join(", ", items.Select(kv => $"{ItemName(data, kv.Key)} ×{kv.Value}"));
        }

        public static string ItemName(GameData data, string id)
        {
            // Falling back to the id keeps items missing from the data visible instead of blank.
            return data.Items.TryGetValue(id, out var it) ? it.Name : id;
        }

        /// <summary>
        /// Stacks are joined with " + ", so two stacks read like "Name ×2 + Name ×1".
        /// </summary>
        public static string Stacks(GameData data, ItemStack[] stacks) =>
            string.Join(" + ", stacks.Select(s => $"{ItemName(data, s.Item)} ×{s.Count}"));

        public static string PlantInfo(World world, GridPos tile, Sim.Core.Player me)
        {
            var stage = world.PlantStage(tile);
            // A null stage means the tile holds no plant, so there is nothing to show.
            if (stage == null) return "";
            if (stage == GrowthStage.Mature)
            {
                // A mature tree's hint depends on whether the player can reach the tile.
                return me.CanReach(tile)
                    ? "Árvore plantada · segure o botão esquerdo para cortar"
                    : "Árvore plantada · chegue mais perto";
            }
            // Rounding up keeps a plant with 0.2 s left showing 0:01 rather than 0:00; 125 s then
            // prints as 2:05.
            var seconds = (int)System.Math.Ceiling(world.SecondsToMature(tile));
            // Any stage that is neither Mature nor Sapling is labelled as a young tree.
            var what = stage == GrowthStage.Sapling ? "Muda" : "Árvore jovem";
            // P0 prints the progress fraction as a percentage with no decimals, so 0.42 shows as
            // 42 with a percent sign.
            return $"{what} · {world.PlantProgress(tile):P0} · adulta em {seconds / 60}:{seconds % 60:00} (adubo acelera)";
        }

        /// <summary>
        /// The belt speed is multiplied by 3 and printed with at most one decimal, so a speed of
        /// 0.5 shows as 1.5.
        /// </summary>
        public static string BeltRate(MachineDef m) => $"{m.BeltSpeed * 3.0:0.#} itens/s";

        /// <summary>Word-wraps at spaces so the tooltip panel keeps its width and columns line up.</summary>
        public static string Wrap(string text, int width = 58)
        {
            // Greedy wrap: words are added to the current line until the next one would push it
            // past width.
            var lines = new List<string>();
            var current = "";
            foreach (var word in text.Split(' '))
            {
                // A break happens only when the line already has text, so a word longer than width
                // sits whole on its own line and is never split. With width 10, "aa bbbb cccc"
                // breaks before "cccc" because 7 + 1 + 4 = 12.
                if (current.Length > 0 && current.Length + 1 + word.Length > width)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = current.Length == 0 ? word : current + " " + word;
                }
            }
            // Flushes the last line; empty input produces an empty string.
            if (current.Length > 0) lines.Add(current);
            return string.Join("\n", lines);
        }

        /// <summary>Header tooltip: name, what it is (wrapped), numbers, production, cost, with a gap between
        /// ideas so the eye finds each one.</summary>
        public static string MachineTooltip(GameData data, MachineDef m)
        {
            // Name and wrapped description always come first, as separate sections.
            var sections = new List<string> { m.Name, Wrap(m.Description) };
            var lines = new List<string>();
            if (m.Kinetic == KineticRole.Source) lines.Add($"Gera força: {m.Capacity:0} de capacidade, {m.Rpm:0} rpm");
            if (m.Kinetic == KineticRole.Consumer) lines.Add($"Precisa de força: consome {m.Load:0} da rede");
            if (m.BurnsFuel) lines.Add($"Funciona com combustível (não usa a rede de força)");
            if (m.IsBelt) lines.Add("Velocidade: " + BeltRate(m));
            if (m.Placement == Placement.River) lines.Add("Só no rio");
            if (m.Placement == Placement.Shore) lines.Add("Só na beira d'água");
            // The list pattern matches only a two-element Footprint, and the size line appears
            // only when either side exceeds 1.
            if (m.Footprint is [var fw, var fh] && (fw > 1 || fh > 1)) lines.Add($"Tamanho: {fw}×{fh}");
            // Scans every recipe for those run on this machine; each recipe's outputs become one
            // entry of the production line.
            var outputs = data.Recipes.Values.Where(r => r.Machine == m.Id).Select(r => Stacks(data, r.Outputs)).ToList();
            if (outputs.Count > 0) lines.Add(Wrap("Produz: " + string.Join(" · ", outputs)));
            // All stat lines form one section, which is left out when none apply.
            if (lines.Count > 0) sections.Add(string.Join("\n", lines));
            sections.Add("Custo: " + Stacks(data, m.Cost));
            // Sections are joined by a blank line, and empty ones are dropped so no double gap
            // appears.
            return string.Join("\n\n", sections.Where(l => l.Length > 0));
        }

        public static string Goal(GameData data, ChapterGoal g, int progress)
        {
            // Progress is clamped to Count, so delivering 7 of 5 shows 5/5. Place goals use
            // building wording; every other kind uses delivery wording.
            return g.Kind == GoalKind.Place
                ? $"Construir {ItemName(data, g.Item)}: {System.Math.Min(progress, g.Count)}/{g.Count}"
                : $"Entregar {ItemName(data, g.Item)}: {System.Math.Min(progress, g.Count)}/{g.Count}";
        }
    }
}
