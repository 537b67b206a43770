namespace Obdara
{
    /// <summary>Nature d'un travail de la file.</summary>
    enum JobKind { Copy, Move, Checksum }

    /// <summary>
    /// État d'un travail. Waiting vaut 0 : un travail mis en file sans état attend son tour.
    /// </summary>
    enum JobState { Waiting, Scanning, Running, Done, DoneWithErrors, Canceled, Failed }

    /// <summary>Réponse à un fichier de destination déjà présent.</summary>
    enum ConflictChoice { Ask, Skip, Replace, ReplaceIfNewer, KeepBoth, CancelJob }

    /// <summary>Résultat du test d'un nom de fichier contre une recherche.</summary>
    enum SearchMatch { No, Exact, Similar }

    /// <summary>Différence d'un élément entre les deux dossiers comparés.</summary>
    enum DiffStatus { Same, OnlyLeft, OnlyRight, LeftNewer, RightNewer, Different }
}
