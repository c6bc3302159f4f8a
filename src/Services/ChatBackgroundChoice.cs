namespace PelleNor.Services;

/// <summary>A chat background selection and the opacity of its mask.</summary>
public sealed record ChatBackgroundChoice(string Id = "Default", double Mask = .20);
