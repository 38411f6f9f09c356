<?xml version="1.0"?>
<!-- BelteNex add-on: puts the button that shows the docker 7f6c3da1-a0cb-4bbc-a90a-d06e37c9d871
     (BelteNex.Laboratorio.LabDocker) at the end of the Window > Dockers menu of the workspace. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data" exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>
  <frmwrk:uiconfig>
    <frmwrk:compositeNode xPath="/uiConfig/commandBars/commandBarData[@guid='3eaa9bbe-28fd-4672-9128-02974ee96332']"/>
    <frmwrk:compositeNode xPath="/uiConfig/frame"/>
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="commandBarData[@guid='3eaa9bbe-28fd-4672-9128-02974ee96332']/menu">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <xsl:if test="not(./item[@guidRef='3a0f6b52-4d1e-4c8a-9b57-2f1e8c4d6a10'])">
        <item guidRef="3a0f6b52-4d1e-4c8a-9b57-2f1e8c4d6a10"/>
      </xsl:if>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
