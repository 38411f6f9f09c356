<?xml version="1.0"?>
<!-- BelteNex add-on: the docker 7f6c3da1-a0cb-4bbc-a90a-d06e37c9d871 hosting BelteNex.Laboratorio.LabDocker (in LabDockerWpfHost),
     and the button that shows it. CorelDRAW applies this file to its application UI config. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>
  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true" />
  </frmwrk:uiconfig>

  <!-- Copy everything else unchanged. -->
  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="3a0f6b52-4d1e-4c8a-9b57-2f1e8c4d6a10" type="checkButton" noBmpOnMenu="true"
                check="*Docker('7f6c3da1-a0cb-4bbc-a90a-d06e37c9d871')"
                userCaption="BelteNex Comunicação Visual" enable="true"/>
      <itemData guid="b6d2e7a4-8c31-4f59-a0e2-5d7c9f1b3e84" type="wpfhost"
                hostedType="Addons\BelteNexComunicacaoVisual\BelteNex.Laboratorio.dll,BelteNex.Laboratorio.LabDockerWpfHost"
                enable="true"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="7f6c3da1-a0cb-4bbc-a90a-d06e37c9d871" userCaption="BelteNex Comunicação Visual"
                  wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="b6d2e7a4-8c31-4f59-a0e2-5d7c9f1b3e84"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
