/*
 * Supplies a fixed table of value mappings to the inherited converter operation. It does this by
 * overriding the Configure hook with one AddMapping call per value. Context and operation settings
 * go straight to the base constructor, and this class adds no state or logic of its own, so any
 * lookup or conversion behaviour lives in ConvertSubTypeToStereoTypeBase. The calls form thirteen
 * blocks, each keyed by one OT_ or OTX_ type name. Every call passes, in order: a type name, a
 * second OTX_ type name, an ATX_ attribute name, ATX_STEREO_TYPE, an AVTX_ value name, a
 * GUID-formatted string, an image file name or null, and two attribute tuples.
 */
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
  /// <summary>
  /// Only Configure is overridden and the constructor forwards both arguments unchanged, so adding,
  /// removing or changing a mapping means editing the AddMapping list below and nothing else in
  /// this class.
  /// </summary>
  public class ConvertSubTypeToStereoType : ConvertSubTypeToStereoTypeBase
  {
    /// <summary>
    /// Initializiert eine neue Instanz der <see cref="ConvertSubTypeToStereoType"/> Klasse.
    /// </summary>
    public ConvertSubTypeToStereoType(IContext context, OperationSetting operationSetting)
      : base(context, operationSetting)
    {
    }

    /// <summary>
    /// Konfiguration
    /// </summary>
    protected override void Configure()
    {
      // Org-unit block, five values. Within every block of this method the first four arguments
      // are identical across calls. The second argument is the first with its prefix turned into
      // OTX_ and _TYPE appended, so OT_ORG_UNIT becomes OTX_ORG_UNIT_TYPE. The fourth argument is
      // ATX_STEREO_TYPE in every call. A new value added to an existing block should copy those
      // four strings exactly from its neighbours.
      AddMapping("OT_ORG_UNIT", "OTX_ORG_UNIT_TYPE", "ATX_ORG_UNIT_TYPE", "ATX_STEREO_TYPE", "AVTX_ORG_UNIT_TYPE_COMPANY", "2520e2a7-0acc-491f-9c4a-607c9ff61d47", null, ("AT_NAME", true, "Company"), ("AT_ID", false, "company"));
      // Every call ends with exactly two tuples in the same order: AT_NAME with flag true and a
      // PascalCase text, then AT_ID with flag false and a lowerCamelCase text. Here that is
      // Division and division.
      AddMapping("OT_ORG_UNIT", "OTX_ORG_UNIT_TYPE", "ATX_ORG_UNIT_TYPE", "ATX_STEREO_TYPE", "AVTX_ORG_UNIT_TYPE_DIVISION", "4de6fb83-43a1-40c9-9364-727a3519a6d5", null, ("AT_NAME", true, "Division"), ("AT_ID", false, "division"));
      AddMapping("OT_ORG_UNIT", "OTX_ORG_UNIT_TYPE", "ATX_ORG_UNIT_TYPE", "ATX_STEREO_TYPE", "AVTX_ORG_UNIT_TYPE_DEPARTMENT", "eba656f4-f482-4455-ba46-235bb2770779", null, ("AT_NAME", true, "Department"), ("AT_ID", false, "department"));
      AddMapping("OT_ORG_UNIT", "OTX_ORG_UNIT_TYPE", "ATX_ORG_UNIT_TYPE", "ATX_STEREO_TYPE", "AVTX_ORG_UNIT_TYPE_TEAM", "4d838164-0ba7-4f2b-8424-203d3f3b645c", null, ("AT_NAME", true, "Team"), ("AT_ID", false, "team"));
      AddMapping("OT_ORG_UNIT", "OTX_ORG_UNIT_TYPE", "ATX_ORG_UNIT_TYPE", "ATX_STEREO_TYPE", "AVTX_ORG_UNIT_TYPE_STAFF_POSITION", "814fcaaf-ea86-4a8a-9dbc-0ed8c10fafa1", null, ("AT_NAME", true, "StaffPosition"), ("AT_ID", false, "staffPosition"));

      // Application-system block, eight values, all sharing the AVTX_SYSTEM_TYPE_ value prefix.
      // Its attribute is ATX_SYSTEM_TYPE rather than a name built from OT_APPL_SYS, so the third
      // argument cannot be derived from the first and has to be taken from this block.
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_APPLICATION", "48e09f27-e392-4b25-b335-9eefb5410af0", null, ("AT_NAME", true, "ApplicationSystem"), ("AT_ID", false, "applicationSystem"));
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_OS", "1841e158-0089-40dd-b386-2d3c12883074", null, ("AT_NAME", true, "OS"), ("AT_ID", false, "os"));
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_DBMS", "62c04dc4-c0c7-4310-aa69-d0dfc7e668dc", null, ("AT_NAME", true, "DBMS"), ("AT_ID", false, "dbms"));
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_INTERFACE", "4e3791eb-dfcc-4a94-a9f7-46a92cbd2406", null, ("AT_NAME", true, "Interface"), ("AT_ID", false, "interface"));
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_INFRASTRUCTURE_NODE", "cac75948-cacd-4b66-ae5c-c87d8ad07678", null, ("AT_NAME", true, "InfrastructureNode"), ("AT_ID", false, "infrastructureNode"));
      // The AT_ texts are not always a rewrite of the AVTX_ suffix. AVTX_SYSTEM_TYPE_HARDWARE is
      // paired with Device and device, so the tuples must be looked up per value rather than
      // generated from the value name.
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_HARDWARE", "f8dfab8a-ece0-4619-8276-e2fefb6f237f", null, ("AT_NAME", true, "Device"), ("AT_ID", false, "device"));
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_VIRTUAL_HARDWARE", "4c0747d4-c655-4ad4-92c2-4d7ba1fd9168", null, ("AT_NAME", true, "VirtualHardware"), ("AT_ID", false, "virtualHardware"));
      AddMapping("OT_APPL_SYS", "OTX_APPL_SYS_TYPE", "ATX_SYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_TYPE_PLATFORM", "cac3b2fa-98a0-44ea-8ec0-55ece17eacda", null, ("AT_NAME", true, "Platform"), ("AT_ID", false, "platform"));

      // Capability block, two values. The type name already starts with OTX_, and the second
      // argument still follows the rule of appending _TYPE, giving OTX_CAPABILITY_TYPE.
      AddMapping("OTX_CAPABILITY", "OTX_CAPABILITY_TYPE", "ATX_CAPABILITY_TYPE", "ATX_STEREO_TYPE", "AVTX_CAPABILITY_TYPE_BUSINESS", "c77dba1b-fa37-44db-85cd-3069371d4ba7", null, ("AT_NAME", true, "Business"), ("AT_ID", false, "business"));
      AddMapping("OTX_CAPABILITY", "OTX_CAPABILITY_TYPE", "ATX_CAPABILITY_TYPE", "ATX_STEREO_TYPE", "AVTX_CAPABILITY_TYPE_APPLICATION", "c8a2f3a6-ab7b-45ef-93bd-f38b119fea5f", null, ("AT_NAME", true, "Application"), ("AT_ID", false, "application"));

      // Subsystem block, five values. The attribute is ATX_SUBSYSTEM_TYPE while the value names
      // use the AVTX_SYSTEM_COMPONENT_TYPE_ prefix, so searching for values by the attribute's
      // wording will not find them.
      AddMapping("OTX_APPL_SUBSYS", "OTX_APPL_SUBSYS_TYPE", "ATX_SUBSYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_COMPONENT_TYPE_APPLICATION_COMPONENT", "4459be84-473d-4936-8424-3a252b7c34f4", null, ("AT_NAME", true, "ApplicationComponent"), ("AT_ID", false, "applicationComponent"));
      AddMapping("OTX_APPL_SUBSYS", "OTX_APPL_SUBSYS_TYPE", "ATX_SUBSYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_COMPONENT_TYPE_INTERFACE_COMPONENT", "0013bda9-e291-48ba-a29b-8b4a8d3e8795", null, ("AT_NAME", true, "InterfaceComponent"), ("AT_ID", false, "interfaceComponent"));
      AddMapping("OTX_APPL_SUBSYS", "OTX_APPL_SUBSYS_TYPE", "ATX_SUBSYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_COMPONENT_TYPE_APPLICATION_SERVICE", "71c9bdcb-c04d-4a4a-aa92-25e3e98e4bc5", null, ("AT_NAME", true, "ApplicationService"), ("AT_ID", false, "applicationService"));
      AddMapping("OTX_APPL_SUBSYS", "OTX_APPL_SUBSYS_TYPE", "ATX_SUBSYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_COMPONENT_TYPE_INFRASTRUCTURE_SERVICE", "091e07e0-52f5-45fd-9c3c-01ec38636628", null, ("AT_NAME", true, "InfrastructureService"), ("AT_ID", false, "infrastructureService"));
      // The shortened value suffix DB maps to the spelled-out texts Database and database.
      AddMapping("OTX_APPL_SUBSYS", "OTX_APPL_SUBSYS_TYPE", "ATX_SUBSYSTEM_TYPE", "ATX_STEREO_TYPE", "AVTX_SYSTEM_COMPONENT_TYPE_DB", "c9adbdaf-4fd1-47f6-b378-c720a2ffc592", null, ("AT_NAME", true, "Database"), ("AT_ID", false, "database"));

      // Document block, four values, and the only block where every call passes an image file name
      // as the seventh argument. Elsewhere that argument is null apart from the Disclosing risk
      // control and the Extern role. The AT_ID text drops the Document prefix that AT_NAME
      // carries, so DocumentStandard pairs with standard.
      AddMapping("OT_DOC_KNWLDG", "OTX_DOC_KNWLDG_TYPE", "ATX_DOCUMENT_TYPE", "ATX_STEREO_TYPE", "AVTX_DOCUMENT_TYPE_STANDARD", "ec910eed-b80c-41e0-b602-52d6c4b91fcc", "document_standard.png", ("AT_NAME", true, "DocumentStandard"), ("AT_ID", false, "standard"));
      AddMapping("OT_DOC_KNWLDG", "OTX_DOC_KNWLDG_TYPE", "ATX_DOCUMENT_TYPE", "ATX_STEREO_TYPE", "AVTX_DOCUMENT_TYPE_MANDATORY", "f5ab5480-cffa-4e26-bf49-6cb8afd557bc", "document_mandatory.png", ("AT_NAME", true, "DocumentMandatory"), ("AT_ID", false, "mandatory"));
      AddMapping("OT_DOC_KNWLDG", "OTX_DOC_KNWLDG_TYPE", "ATX_DOCUMENT_TYPE", "ATX_STEREO_TYPE", "AVTX_DOCUMENT_TYPE_SPECIFICATION", "92031260-1014-4985-9c6c-4b50bb4e099f", "document_specification.png", ("AT_NAME", true, "DocumentSpecification"), ("AT_ID", false, "specification"));
      AddMapping("OT_DOC_KNWLDG", "OTX_DOC_KNWLDG_TYPE", "ATX_DOCUMENT_TYPE", "ATX_STEREO_TYPE", "AVTX_DOCUMENT_TYPE_TEMPLATE", "52305b9f-d65f-47f7-a6b9-8c7d7cdc0e50", "document_template.png", ("AT_NAME", true, "DocumentTemplate"), ("AT_ID", false, "template"));

      // Risk block, seven values, using attribute ATX_RISK_TYPE and value names with the
      // AVTX_RISK_TYPE_ prefix.
      AddMapping("OT_RISK", "OTX_RISK_TYPE", "ATX_RISK_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_TYPE_MARKET", "45b76832-44ac-4ced-b423-9a5f891f34ab", null, ("AT_NAME", true, "Market"), ("AT_ID", false, "political"));
      AddMapping("OT_RISK", "OTX_RISK_TYPE", "ATX_RISK_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_TYPE_FINANCIAL", "1f20105a-6764-41e2-a607-33d5f6be81f7", null, ("AT_NAME", true, "Financial"), ("AT_ID", false, "financial"));
      AddMapping("OT_RISK", "OTX_RISK_TYPE", "ATX_RISK_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_TYPE_MANAGEMENT", "bd5b2988-b3c3-418c-9f09-fe13a98abcfd", null, ("AT_NAME", true, "Management"), ("AT_ID", false, "strategic"));
      AddMapping("OT_RISK", "OTX_RISK_TYPE", "ATX_RISK_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_TYPE_OPERATIONAL", "6c32283a-79cc-4002-9132-4fa2e47039f4", null, ("AT_NAME", true, "Operational"), ("AT_ID", false, "operational"));
      AddMapping("OT_RISK", "OTX_RISK_TYPE", "ATX_RISK_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_TYPE_LEGAL", "6fa9cc4f-871a-412c-bc2d-8a4627f970fa", null, ("AT_NAME", true, "Legal"), ("AT_ID", false, "legal"));
      AddMapping("OT_RISK", "OTX_RISK_TYPE", "ATX_RISK_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_TYPE_INFORMATIONSYSTEM", "f9c54aa0-ed53-4560-a9a4-63875d94f013", null, ("AT_NAME", true, "Informationsystem"), ("AT_ID", false, "informationSystem"));
      AddMapping("OT_RISK", "OTX_RISK_TYPE", "ATX_RISK_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_TYPE_ENVIRONMENTAL", "3529da5e-4336-4c7a-816d-e19179204e77", null, ("AT_NAME", true, "Environmental"), ("AT_ID", false, "environmental"));

      // Risk-control block, two values, using attribute ATX_RISK_CONTROL_TYPE.
      AddMapping("OTX_RISK_CONTROL", "OTX_RISK_CONTROL_TYPE", "ATX_RISK_CONTROL_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_CONTROL_TYPE_PREVENTIVE", "ce752886-64f9-40dc-948f-fef5b4aca213", null, ("AT_NAME", true, "Preventive"), ("AT_ID", false, "preventive"));
      // This call passes an image while the other value in the same block passes null. This shows
      // the seventh argument is chosen per value, not per block.
      AddMapping("OTX_RISK_CONTROL", "OTX_RISK_CONTROL_TYPE", "ATX_RISK_CONTROL_TYPE", "ATX_STEREO_TYPE", "AVTX_RISK_CONTROL_TYPE_DISCLOSING", "9a1f5e64-5b9b-452e-b16e-ef5fad93d2ff", "risk_control_disclosing.png", ("AT_NAME", true, "Disclosing"), ("AT_ID", false, "complianceCheck"));

      // Solution block, six values. Its AT_NAME and AT_ID texts are plural, for example Reports
      // and reports, except for Workflow and workflow in the last call.
      AddMapping("OTX_SOLUTION", "OTX_SOLUTION_TYPE", "ATX_SOLUTION_TYPE", "ATX_STEREO_TYPE", "AVTX_SOLUTION_TYPE_REPORT", "1bcb497e-cdfe-424d-9cb6-f219d2a8511c", null, ("AT_NAME", true, "Reports"), ("AT_ID", false, "reports"));
      AddMapping("OTX_SOLUTION", "OTX_SOLUTION_TYPE", "ATX_SOLUTION_TYPE", "ATX_STEREO_TYPE", "AVTX_SOLUTION_TYPE_INTERFACE", "e495fa27-c879-42fb-837f-77cd2ff55d96", null, ("AT_NAME", true, "Interfaces"), ("AT_ID", false, "interfaces"));
      AddMapping("OTX_SOLUTION", "OTX_SOLUTION_TYPE", "ATX_SOLUTION_TYPE", "ATX_STEREO_TYPE", "AVTX_SOLUTION_TYPE_CONVERSION", "b71a0fdc-0979-4b3d-8ef2-21b6245ead07", null, ("AT_NAME", true, "Conversions"), ("AT_ID", false, "conversions"));
      AddMapping("OTX_SOLUTION", "OTX_SOLUTION_TYPE", "ATX_SOLUTION_TYPE", "ATX_STEREO_TYPE", "AVTX_SOLUTION_TYPE_EXTENSION", "7c7f73c9-918d-46f9-84ae-b3a3dec40323", null, ("AT_NAME", true, "Extensions"), ("AT_ID", false, "extensions"));
      AddMapping("OTX_SOLUTION", "OTX_SOLUTION_TYPE", "ATX_SOLUTION_TYPE", "ATX_STEREO_TYPE", "AVTX_SOLUTION_TYPE_FORM", "aeda65d4-8159-4388-9b90-b7f7bafe20ab", null, ("AT_NAME", true, "Forms"), ("AT_ID", false, "forms"));
      AddMapping("OTX_SOLUTION", "OTX_SOLUTION_TYPE", "ATX_SOLUTION_TYPE", "ATX_STEREO_TYPE", "AVTX_SOLUTION_TYPE_WORKFLOW", "93a1cb6b-5536-459a-99b2-836a90d8b363", null, ("AT_NAME", true, "Workflow"), ("AT_ID", false, "workflow"));

      // Knowledge-category block, three values. Its attribute is ATX_TRAINING_TYPE, and its value
      // names use the AVTX_TRAINING_ prefix without the _TYPE_ part that most other blocks
      // include.
      AddMapping("OT_KNWLDG_CAT", "OTX_KNWLDG_CAT_TYPE", "ATX_TRAINING_TYPE", "ATX_STEREO_TYPE", "AVTX_TRAINING_ELEARNING", "9cf0c327-b979-4ba0-9fad-4fe33088caa0", null, ("AT_NAME", true, "Elearning"), ("AT_ID", false, "elearning"));
      AddMapping("OT_KNWLDG_CAT", "OTX_KNWLDG_CAT_TYPE", "ATX_TRAINING_TYPE", "ATX_STEREO_TYPE", "AVTX_TRAINING_CLASSROOM", "65c92e07-4c4c-4437-903a-2310152fcfed", null, ("AT_NAME", true, "Classroom"), ("AT_ID", false, "classroom"));
      AddMapping("OT_KNWLDG_CAT", "OTX_KNWLDG_CAT_TYPE", "ATX_TRAINING_TYPE", "ATX_STEREO_TYPE", "AVTX_TRAINING_WORKPLACE", "937fb9ff-63ed-4b1d-bc7d-ed018752b2e2", null, ("AT_NAME", true, "Workplace"), ("AT_ID", false, "workplace"));

      // Touch-point block, two values. The value names AVTX_DIGITAL and AVTX_PHYSICAL carry no
      // block prefix at all, so the fifth argument alone does not show which block a value belongs
      // to.
      AddMapping("OTX_TOUCH_POINT", "OTX_TOUCH_POINT_TYPE", "ATX_TOUCH_POINT_TYPE", "ATX_STEREO_TYPE", "AVTX_DIGITAL", "50d89b24-8b51-4020-b893-086fdfbf4ee2", null, ("AT_NAME", true, "Digital"), ("AT_ID", false, "digital"));
      AddMapping("OTX_TOUCH_POINT", "OTX_TOUCH_POINT_TYPE", "ATX_TOUCH_POINT_TYPE", "ATX_STEREO_TYPE", "AVTX_PHYSICAL", "c8145205-ed56-4f41-a27a-622a146d5805", null, ("AT_NAME", true, "Physical"), ("AT_ID", false, "physical"));

      // Function block, seven values, using attribute ATX_FUNC_TYPE and the AVTX_FUNC_TYPE_ value
      // prefix.
      AddMapping("OTX_FUNC_GLOBAL", "OTX_FUNC_GLOBAL_TYPE", "ATX_FUNC_TYPE", "ATX_STEREO_TYPE", "AVTX_FUNC_TYPE_SEND", "678f9cb5-2c4e-485f-94f0-df981898de7a", null, ("AT_NAME", true, "Send"), ("AT_ID", false, "send"));
      AddMapping("OTX_FUNC_GLOBAL", "OTX_FUNC_GLOBAL_TYPE", "ATX_FUNC_TYPE", "ATX_STEREO_TYPE", "AVTX_FUNC_TYPE_RECEIVE", "b67a0b1f-1bc0-4daa-8bc5-21fb0b47fd4e", null, ("AT_NAME", true, "Receive"), ("AT_ID", false, "receive"));
      // The value suffix USER becomes UserTask and userTask in the tuples, another case where the
      // texts differ from the value name.
      AddMapping("OTX_FUNC_GLOBAL", "OTX_FUNC_GLOBAL_TYPE", "ATX_FUNC_TYPE", "ATX_STEREO_TYPE", "AVTX_FUNC_TYPE_USER", "9073331e-5236-493a-859a-7b6951f48c77", null, ("AT_NAME", true, "UserTask"), ("AT_ID", false, "userTask"));
      AddMapping("OTX_FUNC_GLOBAL", "OTX_FUNC_GLOBAL_TYPE", "ATX_FUNC_TYPE", "ATX_STEREO_TYPE", "AVTX_FUNC_TYPE_MANUAL", "ca13c046-1af4-41ac-89b0-c3ce5d72358d", null, ("AT_NAME", true, "Manual"), ("AT_ID", false, "manual"));
      AddMapping("OTX_FUNC_GLOBAL", "OTX_FUNC_GLOBAL_TYPE", "ATX_FUNC_TYPE", "ATX_STEREO_TYPE", "AVTX_FUNC_TYPE_BUSINESS_RULE", "b30ecb7b-336f-415d-808e-e1468db1f70c", null, ("AT_NAME", true, "BusinessRule"), ("AT_ID", false, "businessRule"));
      AddMapping("OTX_FUNC_GLOBAL", "OTX_FUNC_GLOBAL_TYPE", "ATX_FUNC_TYPE", "ATX_STEREO_TYPE", "AVTX_FUNC_TYPE_SERVICE", "ce403fec-94e2-4b8c-9f1f-47af9ab636fa", null, ("AT_NAME", true, "Service"), ("AT_ID", false, "service"));
      AddMapping("OTX_FUNC_GLOBAL", "OTX_FUNC_GLOBAL_TYPE", "ATX_FUNC_TYPE", "ATX_STEREO_TYPE", "AVTX_FUNC_TYPE_SCRIPT", "a6f08910-7622-43eb-ba70-884bb859147d", null, ("AT_NAME", true, "Script"), ("AT_ID", false, "script"));

      // Location block, three values. Like the touch points, its value names AVTX_REGION,
      // AVTX_COUNTRY and AVTX_CITY have no block prefix.
      AddMapping("OT_LOC", "OTX_LOC_TYPE", "ATX_LOC_TYPE", "ATX_STEREO_TYPE", "AVTX_REGION", "06d107ab-753e-4501-af6f-02f1ee9b259c", null, ("AT_NAME", true, "Region"), ("AT_ID", false, "region"));
      AddMapping("OT_LOC", "OTX_LOC_TYPE", "ATX_LOC_TYPE", "ATX_STEREO_TYPE", "AVTX_COUNTRY", "6a91d4b4-ecc4-4f5a-aeb0-ccdfac9e011f", null, ("AT_NAME", true, "Country"), ("AT_ID", false, "country"));
      AddMapping("OT_LOC", "OTX_LOC_TYPE", "ATX_LOC_TYPE", "ATX_STEREO_TYPE", "AVTX_CITY", "c91ef2bc-04f2-4424-aaab-bbc8ca846b5d", null, ("AT_NAME", true, "City"), ("AT_ID", false, "city"));

      // Person-type block, five values. The second argument follows the same suffix rule even
      // though the type name already ends in _TYPE, which yields OTX_PERS_TYPE_TYPE. The attribute
      // is ATX_ROLE_TYPE.
      AddMapping("OT_PERS_TYPE", "OTX_PERS_TYPE_TYPE", "ATX_ROLE_TYPE", "ATX_STEREO_TYPE", "AVTX_ROLE", "2d14ee77-87c6-44bc-a1e0-18449f41cb35", null, ("AT_NAME", true, "Role"), ("AT_ID", false, "role"));
      AddMapping("OT_PERS_TYPE", "OTX_PERS_TYPE_TYPE", "ATX_ROLE_TYPE", "ATX_STEREO_TYPE", "AVTX_GROUP", "c8b6f856-f8d6-428f-bea2-d649257f415d", null, ("AT_NAME", true, "Group"), ("AT_ID", false, "group"));
      AddMapping("OT_PERS_TYPE", "OTX_PERS_TYPE_TYPE", "ATX_ROLE_TYPE", "ATX_STEREO_TYPE", "AVTX_COUNCIL", "987baab2-89fa-44ff-b35d-7f7e128e4d52", null, ("AT_NAME", true, "Council"), ("AT_ID", false, "council"));
      // Extern is the only value in this block with an image file, role_extern.png. The other four
      // roles pass null.
      AddMapping("OT_PERS_TYPE", "OTX_PERS_TYPE_TYPE", "ATX_ROLE_TYPE", "ATX_STEREO_TYPE", "AVTX_EXTERN", "8a691a65-c3e1-4663-8d5c-e325c1a18543", "role_extern.png", ("AT_NAME", true, "Extern"), ("AT_ID", false, "extern"));
      AddMapping("OT_PERS_TYPE", "OTX_PERS_TYPE_TYPE", "ATX_ROLE_TYPE", "ATX_STEREO_TYPE", "AVTX_INTERN", "82272d2f-4725-4506-8816-f7bb5dfd937a", null, ("AT_NAME", true, "Intern"), ("AT_ID", false, "intern"));
    }
  }
}
