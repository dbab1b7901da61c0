/*
 * Holds the game settings as string codes and numbers, with defaults set by the property
 * initializers. Each static list gives the accepted codes for one property. ComPredefinicao
 * applies one of four presets to the six graphics options. Validada returns a corrected copy:
 * unknown codes become defaults, scale and volumes are clamped, and a missing resolution becomes
 * the native one. It also forces anti-aliasing off under a temporal upscaler. Both methods build
 * new copies with with and leave the original unchanged.
 */
namespace DranoDex.Nucleo;

/// <summary>Configurações do jogo (config-jogo.json), em códigos que o jogo entende.</summary>
public sealed record ConfiguracaoJogo
{
    public static IReadOnlyList<string> Idiomas { get; } = ["pt", "es"];
    public static IReadOnlyList<string> Qualidades { get; } = ["auto", "baixa", "media", "alta", "ultra", "personalizada"];
    /// <summary>
    /// Only these upscaling codes survive Validada; any other code becomes desligado.
    /// </summary>
    public static IReadOnlyList<string> UpscalingsNoLauncher { get; } = ["desligado", "fsr1", "fsr2", "dlss"];
    public static IReadOnlyList<string> ModosUpscaling { get; } = ["qualidade", "equilibrado", "desempenho", "ultradesempenho"];
    public static IReadOnlyList<string> AntiSerrilhados { get; } = ["desligado", "fxaa", "smaa", "msaa2", "msaa4", "msaa8", "taa"];
    public static IReadOnlyList<string> NiveisSombras { get; } = ["desligado", "baixa", "media", "alta", "ultra"];
    public static IReadOnlyList<string> NiveisTexturas { get; } = ["baixa", "media", "alta", "ultra"];
    public static IReadOnlyList<string> DistanciasVisao { get; } = ["baixa", "media", "alta", "ultra"];
    public static IReadOnlyList<string> ModosTela { get; } = ["janela", "semborda", "telacheia"];
    /// <summary>0 é sem limite.</summary>
    public static IReadOnlyList<int> LimitesFps { get; } = [30, 60, 120, 144, 240, 0];

    /// <summary>
    /// These initializers are also the fallbacks in Validada, which reads them from a fresh
    /// instance, so changing a default changes what bad input becomes.
    /// </summary>
    public string Idioma { get; init; } = "pt";
    public string Qualidade { get; init; } = "auto";
    public string Upscaling { get; init; } = "desligado";
    public string ModoUpscaling { get; init; } = "qualidade";
    public string AntiSerrilhado { get; init; } = "smaa";
    public string Sombras { get; init; } = "media";
    public string Texturas { get; init; } = "alta";
    public string DistanciaVisao { get; init; } = "media";
    public string ModoTela { get; init; } = "telacheia";
    public int LimiteFps { get; init; } = 60;
    /// <summary>0 (ou negativa) vira a resolução nativa em Validada.</summary>
    public int ResolucaoLargura { get; init; }
    /// <summary>
    /// Both values default to 0, so a new instance takes the native resolution in Validada. Both
    /// must be positive to be kept: 1920x0 becomes the full native width and height.
    /// </summary>
    public int ResolucaoAltura { get; init; }
    public bool Vsync { get; init; } = true;
    public bool CompatibilidadeDx11 { get; init; }
    /// <summary>
    /// Validada clamps this to 0.5..2, and the three volumes to 0..1; for example, 3 becomes 2 and
    /// -0.2 becomes 0.
    /// </summary>
    public double EscalaInterface { get; init; } = 1;
    public double VolumeGeral { get; init; } = 1;
    public double VolumeMusica { get; init; } = 0.7;
    public double VolumeEfeitos { get; init; } = 1;

    /// <summary>Upscalers temporais já tiram o serrilhado: o anti-serrilhado fica desligado.</summary>
    public static bool UpscalerTemporal(string codigo) => codigo is "fsr2" or "dlss";

    /// <summary>Cópia com a qualidade e as seis opções gráficas da predefinição; auto, personalizada ou desconhecida não mexem nelas.</summary>
    public ConfiguracaoJogo ComPredefinicao(string qualidade)
    {
        // Qualidade takes the given code even when it is unknown; Validada later turns an unknown
        // code into auto.
        var copia = this with { Qualidade = qualidade };
        // For example, "media" keeps fsr1 in balanced mode with smaa and all three levels at
        // media, while "ultra" turns upscaling off and picks msaa4.
        return qualidade switch
        {
            "baixa" => copia with { Upscaling = "fsr1", ModoUpscaling = "desempenho", AntiSerrilhado = "fxaa", Sombras = "baixa", Texturas = "baixa", DistanciaVisao = "baixa" },
            "media" => copia with { Upscaling = "fsr1", ModoUpscaling = "equilibrado", AntiSerrilhado = "smaa", Sombras = "media", Texturas = "media", DistanciaVisao = "media" },
            "alta" => copia with { Upscaling = "desligado", ModoUpscaling = "qualidade", AntiSerrilhado = "smaa", Sombras = "alta", Texturas = "alta", DistanciaVisao = "alta" },
            "ultra" => copia with { Upscaling = "desligado", ModoUpscaling = "qualidade", AntiSerrilhado = "msaa4", Sombras = "ultra", Texturas = "ultra", DistanciaVisao = "ultra" },
            _ => copia,
        };
    }

    /// <summary>Cópia corrigida: códigos desconhecidos viram o padrão, números ficam nos limites, resolução inválida vira a nativa.</summary>
    public ConfiguracaoJogo Validada(int larguraNativa, int alturaNativa)
    {
        // p is a default instance used only as the source of fallback codes.
        var p = new ConfiguracaoJogo();
        // Upscaling is validated first because anti-aliasing depends on the result. "dlss" forces
        // AntiSerrilhado to desligado, while an unknown "xyz" becomes desligado and keeps the
        // chosen anti-aliasing.
        var upscaling = Codigo(Upscaling, UpscalingsNoLauncher, p.Upscaling);
        var resolucao = ResolucaoLargura > 0 && ResolucaoAltura > 0;
        // Properties not listed, Vsync and CompatibilidadeDx11, are copied unchanged; LimiteFps
        // outside the list, such as 75, becomes 60.
        return this with
        {
            Idioma = Codigo(Idioma, Idiomas, p.Idioma),
            Qualidade = Codigo(Qualidade, Qualidades, p.Qualidade),
            Upscaling = upscaling,
            ModoUpscaling = Codigo(ModoUpscaling, ModosUpscaling, p.ModoUpscaling),
            // The launcher disables the anti-aliasing combo under a temporal upscaler, so it must not stay on.
            AntiSerrilhado = UpscalerTemporal(upscaling) ? "desligado" : Codigo(AntiSerrilhado, AntiSerrilhados, p.AntiSerrilhado),
            Sombras = Codigo(Sombras, NiveisSombras, p.Sombras),
            Texturas = Codigo(Texturas, NiveisTexturas, p.Texturas),
            DistanciaVisao = Codigo(DistanciaVisao, DistanciasVisao, p.DistanciaVisao),
            ModoTela = Codigo(ModoTela, ModosTela, p.ModoTela),
            LimiteFps = LimitesFps.Contains(LimiteFps) ? LimiteFps : p.LimiteFps,
            ResolucaoLargura = resolucao ? ResolucaoLargura : larguraNativa,
            ResolucaoAltura = resolucao ? ResolucaoAltura : alturaNativa,
            EscalaInterface = Math.Clamp(EscalaInterface, 0.5, 2),
            VolumeGeral = Math.Clamp(VolumeGeral, 0, 1),
            VolumeMusica = Math.Clamp(VolumeMusica, 0, 1),
            VolumeEfeitos = Math.Clamp(VolumeEfeitos, 0, 1),
        };
    }

    /// <summary>
    /// Contains compares with case, so "MEDIA" or null falls back to the default code.
    /// </summary>
    private static string Codigo(string? codigo, IReadOnlyList<string> validos, string padrao) =>
        codigo != null && validos.Contains(codigo) ? codigo : padrao;
}
