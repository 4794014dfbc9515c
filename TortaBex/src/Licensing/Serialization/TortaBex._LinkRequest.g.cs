namespace Licensing.Serialization
{
    using global::System;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::App.Localization;

    internal partial class AuthJsonContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TortaBex.LinkRequest> CreateLinkRequestTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::TortaBex.LinkRequest>(options, out JsonTypeInfo<global::TortaBex.LinkRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TortaBex.LinkRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TortaBex.LinkRequest { DeviceCode = (global::System.String)args[0], UserCode = (global::System.String)args[1], VerificationUri = (global::System.Uri)args[2], Interval = (global::System.Int32)args[3], ExpiresIn = (global::System.Int32)args[4] },
                    PropertyMetadataInitializer = _ => CreateLinkRequestProperties(options),
                    ConstructorParameterMetadataInitializer = CreateLinkRequestParameters,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TortaBex.LinkRequest).GetConstructor(global::System.Type.EmptyTypes),
                    SerializeHandler = WriteLinkRequest
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TortaBex.LinkRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateLinkRequestProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.LinkRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.LinkRequest)obj).DeviceCode,
                Setter = static (obj, value) => ((global::TortaBex.LinkRequest)obj).DeviceCode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry026(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.LinkRequest).GetProperty("DeviceCode", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            properties[0] = property0;
            property0.IsRequired = true;
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.LinkRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.LinkRequest)obj).UserCode,
                Setter = static (obj, value) => ((global::TortaBex.LinkRequest)obj).UserCode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry053(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.LinkRequest).GetProperty("UserCode", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1] = property1;
            property1.IsRequired = true;
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Uri>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.LinkRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.LinkRequest)obj).VerificationUri,
                Setter = static (obj, value) => ((global::TortaBex.LinkRequest)obj).VerificationUri = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry054(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.LinkRequest).GetProperty("VerificationUri", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.Uri), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Uri>(options, info2);
            properties[2] = property2;
            property2.IsRequired = true;
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.LinkRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.LinkRequest)obj).Interval,
                Setter = static (obj, value) => ((global::TortaBex.LinkRequest)obj).Interval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry055(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.LinkRequest).GetProperty("Interval", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.Int32), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.LinkRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.LinkRequest)obj).ExpiresIn,
                Setter = static (obj, value) => ((global::TortaBex.LinkRequest)obj).ExpiresIn = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry056(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.LinkRequest).GetProperty("ExpiresIn", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.Int32), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.LinkRequest),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry025(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.LinkRequest).GetProperty(TextResources.TextEntry025(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);

            return properties;
        }

        private void WriteLinkRequest(global::System.Text.Json.Utf8JsonWriter writer, global::TortaBex.LinkRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_DeviceCode = value.DeviceCode;
            if (__value_DeviceCode != null)
            {
                writer.WriteString(deviceCodeName, __value_DeviceCode);
            }

            var __value_UserCode = value.UserCode;
            if (__value_UserCode != null)
            {
                writer.WriteString(encodedName41, __value_UserCode);
            }

            var __value_VerificationUri = value.VerificationUri;
            if ((object)__value_VerificationUri != null)
            {
                writer.WritePropertyName(encodedName42);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_VerificationUri, Uri);
            }

            writer.WriteNumber(encodedName43, value.Interval);
            writer.WriteNumber(encodedName44, value.ExpiresIn);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CreateLinkRequestParameters() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = TextResources.TextEntry026(),
                ParameterType = typeof(global::System.String),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = TextResources.TextEntry053(),
                ParameterType = typeof(global::System.String),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = TextResources.TextEntry054(),
                ParameterType = typeof(global::System.Uri),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = TextResources.TextEntry055(),
                ParameterType = typeof(global::System.Int32),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = TextResources.TextEntry056(),
                ParameterType = typeof(global::System.Int32),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TortaBex.OfflineActivationRequest> OfflineActivationRequest
        {
            get => offlineActivationRequestInfo ??= (JsonTypeInfo<global::TortaBex.OfflineActivationRequest>)Options.GetTypeInfo(typeof(global::TortaBex.OfflineActivationRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TortaBex.OfflineActivationRequest> CreateOfflineActivationTypeInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryCreateValueInfo<global::TortaBex.OfflineActivationRequest>(options, out JsonTypeInfo<global::TortaBex.OfflineActivationRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TortaBex.OfflineActivationRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::TortaBex.OfflineActivationRequest((global::System.Int32)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.String)args[3], (global::System.String)args[4], (global::System.String)args[5], (global::System.String)args[6], (global::System.String)args[7], (global::System.Boolean)args[8], (global::System.String)args[9]),
                    PropertyMetadataInitializer = _ => CreateOfflineActivationProperties(options),
                    ConstructorParameterMetadataInitializer = CreateOfflineActivationRequestParameters,
                    ConstructorAttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetConstructor([typeof(global::System.Int32), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Boolean), typeof(global::System.String)]),
                    SerializeHandler = WriteOfflineActivationRequest
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TortaBex.OfflineActivationRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CreateOfflineActivationProperties(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).Version,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).Version = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry038(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("Version", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.Int32), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).Kind,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).Kind = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry057(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("Kind", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1] = property1;
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).RequestId,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).RequestId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry058(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("RequestId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
            properties[2] = property2;
            property2.IsGetNullable = false;
            property2.IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).InstallationId,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).InstallationId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry020(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("InstallationId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
            properties[3] = property3;
            property3.IsGetNullable = false;
            property3.IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).ProductKey,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).ProductKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry018(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("ProductKey", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
            properties[4] = property4;
            property4.IsGetNullable = false;
            property4.IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).EditionKey,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).EditionKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry019(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("EditionKey", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).DeviceName,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).DeviceName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry021(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("DeviceName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property6 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info6);
            properties[6] = property6;
            property6.IsGetNullable = false;
            property6.IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).AppVersion,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).AppVersion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry022(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("AppVersion", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property7 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info7);
            properties[7] = property7;
            property7.IsGetNullable = false;
            property7.IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).TestMode,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).TestMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry051(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("TestMode", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TortaBex.OfflineActivationRequest),
                Converter = null,
                Getter = static obj => ((global::TortaBex.OfflineActivationRequest)obj).PublicKey,
                Setter = static (obj, value) => ((global::TortaBex.OfflineActivationRequest)obj).PublicKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = TextResources.TextEntry059(),
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::TortaBex.OfflineActivationRequest).GetProperty("PublicKey", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            var property9 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info9);
            properties[9] = property9;
            property9.IsGetNullable = false;
            property9.IsSetNullable = false;

            return properties;
        }
    }
}
