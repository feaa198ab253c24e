using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Storage;
using Xunit;

namespace Evvitor.Tests
{
    public class RulesModelTests
    {
        // A rule set as the storages keep it: the process facet opens its element type in the diagram view,
        // which only editors may use; the facet itself opens in the grid.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" />
        <FacetView Key=""Diagram"" Type=""Diagram"">
          <RoleFilters>
            <RoleFilter Role=""Editor"" />
          </RoleFilters>
        </FacetView>
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Process"" DefaultView=""Diagram"">
          <Mappings>
            <Mapping EntityTypeString=""MT_PROCESS"" Type=""Diagram"" />
          </Mappings>
        </ElementType>
        <ElementType Name=""Role"">
          <Mappings>
            <Mapping EntityTypeString=""OT_ROLE"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        private static RuleSet LoadRuleSet()
        {
            var ruleSet = (RuleSet)new DotNetFrameworkXmlSerializer().Deserialize(RULE_SET, typeof(RuleSet));
            ruleSet.Initialize();
            return ruleSet;
        }

        [Fact]
        public void ElementType_OpensInItsFacetView_WhichTheRoleMayUse()
        {
            var process = LoadRuleSet().GetElementType("MT_PROCESS");

            Assert.Equal("Process", process.Name);
            Assert.Equal("Diagram", process.DefaultView.Key);
            Assert.True(process.DefaultView.IsValidByRoles(Role.Editor));
            Assert.False(process.DefaultView.IsValidByRoles(Role.Viewer));
        }

        [Fact]
        public void ElementType_WithoutOwnView_OpensInTheFacetsDefaultView()
        {
            var role = LoadRuleSet().GetElementType("OT_ROLE");

            Assert.Equal("Grid", role.DefaultView.Key);
            Assert.True(role.DefaultView.IsValidByRoles(Role.Viewer));
        }

        [Fact]
        public void DetectFromRole_GivesEditorsTheInProcessVersion_AndViewersTheReleasedOne()
        {
            Assert.Equal(LastVersionStrategy.LastInProcessOrReleased, StorageAttributes.GetDetectedLastVersionStrategy(Role.Editor, LastVersionStrategy.DetectFromRole));
            Assert.Equal(LastVersionStrategy.Released, StorageAttributes.GetDetectedLastVersionStrategy(Role.Viewer, LastVersionStrategy.DetectFromRole));
            Assert.Equal(StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Viewer, LastVersionStrategy.Released),
                         StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Unknown));
            Assert.Equal(StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Viewer, LastVersionStrategy.ReleasedOrLastInProcess),
                         StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Editor, LastVersionStrategy.RelatedDetectFromRole));
        }

        [Fact]
        public void LatestVersionAttribute_OfAStrategyWithoutOne_IsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => StorageAttributes.GetReleaseCycleLatestVersionOriginKeyAttribute(Role.Editor, LastVersionStrategy.Exclude));
        }
    }
}
