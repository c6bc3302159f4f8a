using System.Collections.Generic;

namespace PelleNor.Models;

/// <summary>
/// Ричное подключение к одному Emby-серверу. Session — локальный снимок сессии, ServerId —
/// идентификатор сервера хаба (используется для группировки), Label — пользовательский ярлык.
/// </summary>
public sealed record EmbyServerAccount(
    string Id,
    string Label,
    string ServerId,
    EmbySession Session);

/// <summary>
/// Готовый снимок полки библиотеки конкретного сервера для лобби.
/// </summary>
public sealed record EmbyServerShelf(
    EmbyLibrary Library,
    int? Total,
    IReadOnlyList<EmbyItem> Items);

/// <summary>
/// Свёрнутая по ряду лента на один сервер для хаб-лобби: Continue / Favorites / Updates /
/// Watched + полки библиотек. Любой лист может быть пустым — UI отрисует только то, что есть.
/// </summary>
public sealed record EmbyServerFeed(
    IReadOnlyList<EmbyItem> Resume,
    IReadOnlyList<EmbyItem> Favorites,
    IReadOnlyList<EmbyItem> Updates,
    IReadOnlyList<EmbyItem> Watched,
    IReadOnlyList<EmbyServerShelf> Shelves);

/// <summary>
/// Карточка «Новинок» для Emby-ленты: сводит эпизоды одного сериала в одну плитку с подсказкой
/// «S##E##». Item содержит постер главного сериала; Label готов к отрисовке. EpisodeCount —
/// сколько свежих эпизодов под ней, чтобы пользователь не удивлялся «+ серия» в Continue.
/// </summary>
public sealed record EmbyUpdateCard(
    EmbyItem Item,
    string Label,
    int EpisodeCount);

/// <summary>
/// По одному стрим-варианту — удобный кусочек для UI-левела. MediaSourceId нужен для PlaybackInfo,
/// остальное для подписей в оверлее и списке.
/// </summary>
public sealed record EmbySourceChoice(
    EmbyItem Item,
    string MediaSourceId,
    string Name,
    bool IsAvailable = true);
