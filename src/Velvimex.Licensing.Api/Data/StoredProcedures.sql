-- The routines that the API runs with EXEC; the SQL Server EXEC stand-in in stubs/ calls them.

-- The subtree rooted at the given component: one row per component and feature (a component with
-- no feature gives one row with empty feature columns). The root comes first with no ParentId; a
-- component's rows stand together, before its modules'; modules in Id order, features in Name order.
CREATE OR REPLACE FUNCTION GetComponents(id integer)
RETURNS TABLE ("Id" integer, "ParentId" integer, "Name" text, "Description" text, "IsLicense" boolean,
    "FeatureId" integer, "FeatureName" text, "FeatureType" integer, "FeatureVersion" text,
    "FeatureIntegerValue" integer, "FeatureDoubleValue" double precision, "FeatureStringValue" text,
    "FeatureDateTimeValue" timestamp without time zone)
LANGUAGE sql AS $$
    WITH RECURSIVE tree AS (
        SELECT c."Id", NULL::integer AS "ParentId", ARRAY[c."Id"] AS path
        FROM "Components" c WHERE c."Id" = $1
        UNION ALL
        SELECT c."Id", c."ComponentId", tree.path || c."Id"
        FROM "Components" c JOIN tree ON c."ComponentId" = tree."Id"
    )
    SELECT c."Id", tree."ParentId", c."Name", c."Description", c."IsLicense",
        f."Id", f."Name", f."Type", f."Version", f."IntegerValue", f."DoubleValue", f."StringValue", f."DateTimeValue"
    FROM tree
    JOIN "Components" c ON c."Id" = tree."Id"
    LEFT JOIN "Features" f ON f."ComponentId" = c."Id"
    ORDER BY tree.path, f."Name", f."Id"
$$;

-- Removes the component, its whole subtree with their features, and the licences whose product is in it.
CREATE OR REPLACE PROCEDURE DeleteComponent(id integer)
LANGUAGE plpgsql AS $$
DECLARE
    subtree integer[];
BEGIN
    WITH RECURSIVE tree AS (
        SELECT c."Id" FROM "Components" c WHERE c."Id" = $1
        UNION ALL
        SELECT c."Id" FROM "Components" c JOIN tree ON c."ComponentId" = tree."Id"
    )
    SELECT array_agg(tree."Id") INTO subtree FROM tree;
    DELETE FROM "Licenses" WHERE "ProductId" = ANY(subtree);
    DELETE FROM "Features" WHERE "ComponentId" = ANY(subtree);
    DELETE FROM "Components" WHERE "Id" = ANY(subtree);
END
$$;
