namespace Melrivan.OnDevice;

/// <summary>Architecture of a model; selects which sherpa-onnx recognizer to build.</summary>
public enum ModelKind
{
    /// <summary>Online transducer.</summary>
    Transducer,
    /// <summary>Online Paraformer.</summary>
    Paraformer,
    /// <summary>Online CTC (Zipformer2-CTC).</summary>
    Ctc,
    /// <summary>Offline SenseVoice.</summary>
    SenseVoice,
    /// <summary>Offline transducer.</summary>
    OfflineTransducer,
    /// <summary>Voice activity detection.</summary>
    Vad,
}
