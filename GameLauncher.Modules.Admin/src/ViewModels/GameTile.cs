using System.Collections.Generic;
using System.Linq;
using GameLauncher.Core.Models;
using GameLauncher.Modules.Admin.Catalog;

namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>Une tuile du sélecteur de jeu : un jeu configuré, montré par son nom et le serveur qui le sert, pas son identifiant nu, pour ne pas se tromper de jeu.</summary>
public sealed class GameTile
{
    private GameTile(Choice choice, string name, string detail, Action<Choice> select)
    {
        Choice = choice;
        Name = name;
        Detail = detail;
        // The command captures this tile's choice, so a click always selects the game the tile was
        // built for.
        SelectCommand = new Mvvm.RelayCommand(() => select(choice));
    }

    /// <summary>Le jeu que sélectionne la tuile.</summary>
    public Choice Choice { get; }

    /// <summary>Le nom de la tuile : le nom du jeu.</summary>
    public string Name { get; }

    /// <summary>Le détail, sous le nom : l'identifiant du jeu et le serveur qui le sert, pour reconnaître le jeu et ne pas se tromper de serveur.</summary>
    public string Detail { get; }

    /// <summary>Ce que fait la tuile quand on clique dessus.</summary>
    public Mvvm.RelayCommand SelectCommand { get; }

    /// <summary>Les jeux du sélecteur : chaque jeu configuré.</summary>
    public static IReadOnlyList<Choice> Choices(IAdminContext context) =>
        context.Games.Select(g => new Choice(g.GameId, g.GameName + " (" + g.GameId + ")")).ToList();

    /// <summary>Le jeu à montrer au premier affichage : un seul jeu configuré est choisi d'office, plusieurs obligent au choix, pour ne pas gérer le jeu d'un autre sans le voir.</summary>
    public static Choice? Initial(IReadOnlyList<Choice> choices) => choices.Count == 1 ? choices[0] : null;

    /// <summary>Les tuiles du sélecteur : chaque jeu se montre par son nom et le serveur qui le sert (dérivé de l'adresse du manifeste), pour ne pas se tromper de jeu ni de serveur.</summary>
    public static IReadOnlyList<GameTile> For(IAdminContext context, IReadOnlyList<Choice> choices, Action<Choice> select) =>
        choices.Select(choice =>
        {
            // Ids match case-insensitively. If no configured game matches, the tile falls back to
            // the choice label and shows no server.
            LauncherConfig? game = context.Games.FirstOrDefault(g => string.Equals(g.GameId, choice.Value, StringComparison.OrdinalIgnoreCase));
            string? serveur = game is not null && Uri.TryCreate(game.ManifestUrl, UriKind.Absolute, out Uri? adresse) ? adresse.Host : null;
            return new GameTile(choice, game?.GameName ?? choice.Label,
                "Identifiant " + choice.Value + (string.IsNullOrEmpty(serveur) ? "" : " · serveur " + serveur), select);
        }).ToList();
}
