namespace Licensing.Serialization;
#nullable disable annotations
#pragma warning disable CS0618 // Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable IDE0130
#pragma warning disable IDE1006
#pragma warning disable SA1121 // Use built-in type alias

internal partial class AuthJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    #region Constructor support

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateTokenResponseProperties(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::TortaBex.TokenResponse),
            Converter = null,
            Getter = static obj => ((global::TortaBex.TokenResponse)obj).AccessToken,
            Setter = static (obj, value) => ((global::TortaBex.TokenResponse)obj).AccessToken = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = global::App.Localization.TextResources.TextEntry065(),
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::TortaBex.TokenResponse).GetProperty("AccessToken", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::TortaBex.TokenResponse),
            Converter = null,
            Getter = static obj => ((global::TortaBex.TokenResponse)obj).InstallationKey,
            Setter = static (obj, value) => ((global::TortaBex.TokenResponse)obj).InstallationKey = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = global::App.Localization.TextResources.TextEntry027(),
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::TortaBex.TokenResponse).GetProperty("InstallationKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::TortaBex.LicenseInfo?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::TortaBex.TokenResponse),
            Converter = null,
            Getter = static obj => ((global::TortaBex.TokenResponse)obj).License,
            Setter = static (obj, value) => ((global::TortaBex.TokenResponse)obj).License = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = global::App.Localization.TextResources.TextEntry028(),
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::TortaBex.TokenResponse).GetProperty("License", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::TortaBex.TokenResponse),
            Converter = null,
            Getter = static obj => ((global::TortaBex.TokenResponse)obj).ServerTime,
            Setter = static (obj, value) => ((global::TortaBex.TokenResponse)obj).ServerTime = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = global::App.Localization.TextResources.TextEntry029(),
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::TortaBex.TokenResponse).GetProperty("ServerTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::TortaBex.SignedLease?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::TortaBex.TokenResponse),
            Converter = null,
            Getter = static obj => ((global::TortaBex.TokenResponse)obj).OfflineLease,
            Setter = static (obj, value) => ((global::TortaBex.TokenResponse)obj).OfflineLease = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = global::App.Localization.TextResources.TextEntry030(),
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::TortaBex.TokenResponse).GetProperty("OfflineLease", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        return properties;
    }

    private void WriteTokenResponse(global::System.Text.Json.Utf8JsonWriter writer, global::TortaBex.TokenResponse? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartObject();
            string? accessToken = value.AccessToken;
            if (accessToken is not null)
            {
                writer.WriteString(accessTokenName, accessToken);
            }

            string? installationKey = value.InstallationKey;
            if (installationKey is not null)
            {
                writer.WriteString(installationKeyName, installationKey);
            }

            global::TortaBex.LicenseInfo? license = value.License;
            if (license is not null)
            {
                writer.WritePropertyName(licenseName);
                WriteLicenseInfo(writer, license);
            }

            writer.WriteString(serverTimeName, value.ServerTime);
            global::TortaBex.SignedLease? offlineLease = value.OfflineLease;
            if (offlineLease is not null)
            {
                writer.WritePropertyName(offlineLeaseName);
                WriteSignedLease(writer, offlineLease);
            }

            writer.WriteEndObject();
        }
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateTokenResponseParameters()
    {
        return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Localization.TextResources.TextEntry065(),
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Localization.TextResources.TextEntry027(),
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Localization.TextResources.TextEntry028(),
                ParameterType = typeof(global::TortaBex.LicenseInfo),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Localization.TextResources.TextEntry029(),
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = global::App.Localization.TextResources.TextEntry030(),
                ParameterType = typeof(global::TortaBex.SignedLease),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
    }

    #endregion

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
    {
        get => dateTimeOffsetInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> CreateDateTimeOffsetInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryCreateValueInfo<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
    {
        get => nullableDateTimeOffsetInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> CreateNullableDateTimeOffsetInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryCreateValueInfo<global::System.DateTimeOffset?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>? jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.JsonConverter<global::System.DateTimeOffset?> valueConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, valueConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement
    {
        get => jsonElementInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> CreateJsonElementInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryCreateValueInfo<global::System.Text.Json.JsonElement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>? jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonElementConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri> Uri
    {
        get => uriInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri>)Options.GetTypeInfo(typeof(global::System.Uri));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri> CreateUriInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryCreateValueInfo<global::System.Uri>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri>? jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Uri>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UriConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
    {
        get => int32Info ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> CreateInt32Info(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryCreateValueInfo<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
    {
        get => int64Info ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> CreateInt64Info(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryCreateValueInfo<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
    {
        get => stringInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> CreateStringInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryCreateValueInfo<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The default <see cref="global::System.Text.Json.Serialization.JsonSerializerContext"/> associated with a default <see cref="global::System.Text.Json.JsonSerializerOptions"/> instance.
    /// </summary>
    public static AuthJsonContext Default => defaultContext;

    /// <summary>
    /// Gets the <see cref="global::System.Text.Json.JsonSerializerOptions"/> used for serialization or text reading/writing.
    /// </summary>
    protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions => options;

    private readonly global::System.Text.Json.JsonSerializerOptions options = defaultOptions;

    /// <summary>
    /// Initializes a new instance of <see cref="AuthJsonContext"/>.
    /// </summary>
    public AuthJsonContext()
        : base(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="AuthJsonContext"/> using the provided <paramref name="options"/>.
    /// </summary>
    public AuthJsonContext(global::System.Text.Json.JsonSerializerOptions options)
        : base(options)
    {
    }

    private static bool TryCreateValueInfo<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
    {
        global::System.Text.Json.Serialization.JsonConverter? converter = FindConverter(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        jsonTypeInfo = null;
        return false;
    }

    private static global::System.Text.Json.Serialization.JsonConverter? FindConverter(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            global::System.Text.Json.Serialization.JsonConverter? actualConverter = options.Converters[i];
            if (actualConverter != null && actualConverter.CanConvert(type))
            {
                return ResolveConverter(type, actualConverter, options, validateCanConvert: false);
            }
        }
    
        return null;
    }
    private static global::System.Text.Json.Serialization.JsonConverter? ResolveConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
    {
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new global::System.InvalidOperationException(string.Format(global::App.Localization.TextResources.TextEntry071(), converter.GetType(), type));
        }
    
        if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options);
            if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
            {
                throw new global::System.InvalidOperationException(string.Format(global::App.Localization.TextResources.TextEntry072(), factory.GetType()));
            }
        }

        return converter;
    }

#pragma warning disable SA1118

    /// <summary>
    /// Gets the JsonTypeInfo for the specified type from the context's options.
    /// </summary>
    public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
    {
        Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
        return typeInfo;
    }

    /// <summary>
    /// Resolves a JsonTypeInfo for the specified type.
    /// </summary>
    /// <param name="type">The type to resolve JsonTypeInfo for.</param>
    /// <param name="options">The configuration object to resolve against.</param>
    /// <returns>A resolved JsonTypeInfo or <see langword="null" />.</returns>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            return CreateBooleanInfo(options);
        }

        if (type == typeof(bool?))
        {
            return CreateNullableBooleanInfo(options);
        }

        if (type == typeof(global::TortaBex.AuthorizedUser))
        {
            return CreateAuthorizedUserInfo(options);
        }

        if (type == typeof(global::Licensing.Serialization.ActivationRequest))
        {
            return CreateAuthRequestInfo(options);
        }

        if (type == typeof(global::TortaBex.CheckResponse))
        {
            return CreateCheckResponseTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.InstallationInfo))
        {
            return GetInstallationInfoTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.InstallationInfo[]))
        {
            return GetInstallationInfoArrayTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.InstallationList))
        {
            return GetInstallationListTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.LeasePayload))
        {
            return GetLeasePayloadTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.LicenseInfo))
        {
            return CreateLicenseInfoTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.LinkRequest))
        {
            return CreateLinkRequestTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.OfflineActivationRequest))
        {
            return CreateOfflineActivationTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.OfflineState))
        {
            return CreateOfflineStateTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.PermanentPayload))
        {
            return CreatePermanentPayloadTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.ReleaseEnvelope))
        {
            return CreateReleaseEnvelopeTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.ReleasePayload))
        {
            return CreateReleasePayloadTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.SavedCredential))
        {
            return CreateSavedCredentialTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.SignedLease))
        {
            return CreateSignedLeaseTypeInfo(options);
        }

        if (type == typeof(global::TortaBex.TokenResponse))
        {
            return CreateTokenResponseTypeInfo(options);
        }

        if (type == typeof(global::System.DateTimeOffset))
        {
            return CreateDateTimeOffsetInfo(options);
        }

        if (type == typeof(global::System.DateTimeOffset?))
        {
            return CreateNullableDateTimeOffsetInfo(options);
        }

        if (type == typeof(global::System.Text.Json.JsonElement))
        {
            return CreateJsonElementInfo(options);
        }

        if (type == typeof(global::System.Uri))
        {
            return CreateUriInfo(options);
        }

        if (type == typeof(int))
        {
            return CreateInt32Info(options);
        }

        if (type == typeof(long))
        {
            return CreateInt64Info(options);
        }

        if (type == typeof(string))
        {
            return CreateStringInfo(options);
        }

        return null;
    }
#pragma warning restore SA1118
}
